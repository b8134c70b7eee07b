/*
 * Closes a program line by pointing back at the ActLineBegin that opened it and reading the source
 * through that act.
 */
using Hi.NcParsers;
using Hi.Common.FileLines;
using App.Localization;

namespace DrameLio.Acts;

public class ActLineEnd : IAct
{
    #region プロパティ

    public ActLineBegin ActLineBegin { get; set; }

    #endregion

    #region 構築

    public ActLineEnd() { }

    public ActLineEnd(ActLineBegin actLineBegin) => ActLineBegin = actLineBegin;

    #endregion

    /// <summary>
    /// The file line comes from the paired begin act rather than stored state, so it is null when
    /// no begin act or source command is set.
    /// </summary>
    public IIndexedFileLine SourceCommand => ActLineBegin?.SourceCommand?.GetSentence().FirstIndexedFileLine;

    #region text I/O

    public override string ToString() => $"{StringTable.VE()}{ActLineBegin?.SourceCommand?.GetSentence()?.BlockText}{StringTable.CachedText110()}";

    #endregion
}
