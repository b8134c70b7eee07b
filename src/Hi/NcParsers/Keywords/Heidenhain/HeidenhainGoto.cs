/*
 * Stores a jump instruction. The FN9 to FN12 placeholders and the EQ, NE, GT and LT operators are
 * constants, and each instance holds the term, operator, both operands and the label.
 */
namespace Hi.NcParsers.Keywords.Heidenhain;

/// <summary>
/// 全3形態（GOTO LBL / FN 占位 / IF）の共通型。
/// </summary>
public class HeidenhainGoto
{
    // イベント占位記号
    public const string TermFn9 = "FN9";
    public const string TermFn10 = "FN10";
    public const string TermFn11 = "FN11";
    public const string TermFn12 = "FN12";

    // 条件演算子
    public const string OpEq = "EQ";
    public const string OpNe = "NE";
    public const string OpGt = "GT";
    public const string OpLt = "LT";

    // エミュレータ実行時に解決されるジャンプ先フィールド
    public string Term { get; set; }

    public string Op { get; set; }   // IF GOTO専用

    public string Lhs { get; set; }
    public string Rhs { get; set; }

    public string Label { get; set; }
    /// <summary>
    /// This is nullable, so its starting null stays distinct from a stored false.
    /// </summary>
    public bool? ConditionEvaluated { get; set; } = null; // IF GOTO専用

    public bool Fired { get; set; } = false;


}
