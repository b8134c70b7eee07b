/*
 * Single-field holder whose Term starts as null until a parser assigns it.
 */
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.Keywords.Siemens;

/// <summary>
/// 「STOPRE」文字を保存するデータクラスです。
/// </summary>
public class Stopre
{
    public string Term { get; set; }
}
