/*
 * Keeps a per-label iteration cap and a count dictionary keyed by a (bossNum, label) pair. The cap
 * is read from and written to XML as a single child element. The counts live only in memory:
 * MakeXmlSource writes just the cap, and OnSessionReset empties the counts while leaving the cap
 * unchanged, so a new session starts every label at zero. No method here increments a count or
 * compares it with the cap; CountByLabel exposes the dictionary for that.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Heidenhain;

/// <summary>
/// Heidenhain のラベルへのジャンプ回数をラベルごとに数え、無限ループを抑止するための依存オブジェクト。
/// </summary>
public class HeidenhainGotoIterationDependency : INcDependency, IMakeXmlSource, ISessionResettable
{
    /// <summary>ラベルごとの既定の反復上限。</summary>
    public const int DefaultMaxIterationsPerLabel = 1000;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, b, re, pr, p) => new HeidenhainGotoIterationDependency(d));
    }

    public static string XName => StringTable.CachedString2398();

    /// <summary>ラベルごとの反復上限。</summary>
    public int MaxIterationsPerLabel { get => _maxIterationsPerLabel; set => _maxIterationsPerLabel = value; }

    /// <summary>
    /// <c>(bossNum, ラベル名)</c> キーの反復回数。<see cref="OnSessionReset"/> で全消去される。
    /// </summary>
    public Dictionary<(string bossNum, string label), int> CountByLabel => _countByLabel;

    /// <inheritdoc />
    public void OnSessionReset() => CountByLabel.Clear();

    /// <summary>
    /// Stays at 1000 unless the XML supplies an integer or the property is set.
    /// </summary>
    private int _maxIterationsPerLabel = DefaultMaxIterationsPerLabel;
    /// <summary>
    /// Readonly, so the dictionary handed out by CountByLabel is always the one OnSessionReset
    /// clears.
    /// </summary>
    private readonly Dictionary<(string, string), int> _countByLabel =
        new Dictionary<(string, string), int>();

    public HeidenhainGotoIterationDependency() { }

    public HeidenhainGotoIterationDependency(XElement? src)
    {
        // A missing element, empty text or non-integer text keeps the default of 1000. Any
        // integer, including 0 or a negative one, is taken as it is.
        var text = src?.Element(StringTable.CachedString2380())?.Value;
        if (!string.IsNullOrEmpty(text) &&
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            MaxIterationsPerLabel = value;
        }
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) =>
        new XElement(XName,
            new XElement(StringTable.CachedString2380(),
                MaxIterationsPerLabel.ToString(CultureInfo.InvariantCulture)));
}
