using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords.Heidenhain;

/// <summary>
/// Heidenhain サイクル定義。
/// </summary>
public class MachiningCycleDef
{
    /// <summary>サイクル番号仕様</summary>
    public int Number { get; set; }

    /// <summary>サイクル名</summary>
    public string Term { get; set; }

    /// <summary>パラメータ群のJSON（アドレス文字 → キー名 → 変数名, 初期値 の形式）</summary>
    public JsonObject? Params { get; set; }

    /// <summary>オングローアーム可能フラグ</summary>
    public bool Armable { get; set; }

    /// <summary>モーダルフラグ</summary>
    public bool Modal { get; set; }
}
