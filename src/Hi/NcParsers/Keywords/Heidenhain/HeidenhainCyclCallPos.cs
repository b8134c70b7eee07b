/*
 * Each axis starts as null, so an axis left unset stays distinguishable from an explicit zero.
 */
namespace Hi.NcParsers.Keywords.Heidenhain;

/// <summary>
/// CYCL CALL POS による点セットの指定構文を表すデータクラス。
/// X/Y/Z のみをサポート。
/// </summary>
public class HeidenhainCyclCallPos
{
    public double? X { get; set; } 
    public double? Y { get; set; } 
    public double? Z { get; set; } 
}
