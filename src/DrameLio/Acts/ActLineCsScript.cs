/*
 * Wraps a line of C# script text as an act and prints it between fixed prefix and suffix texts.
 */
using App.Localization;

namespace DrameLio.Acts;

public class ActLineCsScript : IAct
{
    #region プロパティ

    public string ScriptText { get; set; }

    #endregion

    #region 構築

    public ActLineCsScript() { }

    public ActLineCsScript(string scriptText) { ScriptText = scriptText; }

    #endregion

    #region text I/O

    public override string ToString() => $"{StringTable.Vd()}{ScriptText}{StringTable.CachedText110()}";

    #endregion
}
