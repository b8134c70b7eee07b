/*
 * Caps how often a Siemens loop (WHILE, FOR, LOOP, REPEAT) may repeat, keyed by file path and
 * loop id. The counts live only in memory and are emptied when the session resets.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// 限制 Siemens 循环的重复次数。
/// </summary>
public class SiemensLoopIterationDependency : INcDependency, IMakeXmlSource, ISessionResettable
{
    public const int DefaultMaxIterationsPerLoop = 10000;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new SiemensLoopIterationDependency(d));

    public static string XName => nameof(SiemensLoopIterationDependency);

    public int MaxIterationsPerLoop { get; set; } = DefaultMaxIterationsPerLoop;

    /// <summary>(文件路径, 循环标识) → 已重复次数。</summary>
    public Dictionary<(string filePath, string loopId), int> CountByLoop { get; } = new();

    public SiemensLoopIterationDependency() { }

    public SiemensLoopIterationDependency(XElement src)
    {
        if (int.TryParse(src?.Element(nameof(MaxIterationsPerLoop))?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int max))
            MaxIterationsPerLoop = max;
    }

    public void OnSessionReset() => CountByLoop.Clear();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(MaxIterationsPerLoop), MaxIterationsPerLoop.ToString(CultureInfo.InvariantCulture)));
}
