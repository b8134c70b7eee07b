namespace Hi.NcParsers.Keywords.Heidenhain;

/// <summary>
/// CYCL CALL / CYCL CALL POS の構文を表すデータクラス。
/// </summary>
public class HeidenhainCyclCall
{
    /// <summary>サイクル名（ワード文字一致のサイクル名）</summary>
    public string Term { get; set; }

    /// <summary>サイクル番号（Numberフィールド一致のサイクル番号）</summary>
    public int Number { get; set; } = 0;

    /// <summary>ISO 換算用サイクルキーワード（cyclDef からセット）</summary>
    public string? IsoTerm { get; set; }

    /// <summary>スキップ時のパースのみ実施</summary>
    public bool Skipped { get; set; }
}
