using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

/// <summary>
/// Plain holder for a motion's mode, form and rapid flag; Mode and Form may be null when unset.
/// </summary>
public class Motion : IMotionDef
{
    /// <summary>
    /// モードを取得、設定します。
    /// </summary>
    public string? Mode { get; set; }

    /// <summary>
    /// フォームを取得、設定します。
    /// </summary>
    public string? Form { get; set; }

    /// <summary>
    /// 早送りを取得、設定します。
    /// </summary>
    public bool IsRapid { get; set; }
}
