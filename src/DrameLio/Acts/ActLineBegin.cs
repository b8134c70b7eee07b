/*
 * Ties the start of a program line to the parsed source sentence it came from.
 */
using Hi.NcParsers;
using App.Localization;

namespace DrameLio.Acts;

public class ActLineBegin : IAct
{
    #region プロパティ

    public IGetSentence SourceCommand { get; set; }

    #endregion

    #region 構築

    public ActLineBegin() { }

    public ActLineBegin(IGetSentence sourceCommand) { SourceCommand = sourceCommand; }

    #endregion

    #region text I/O

    /// <summary>
    /// Null-conditional access lets an act with no source, or a null sentence, print with empty
    /// block text.
    /// </summary>
    public override string ToString() => $"{StringTable.VD()}{SourceCommand?.GetSentence()?.BlockText}{StringTable.CachedText110()}";

    #endregion
}
