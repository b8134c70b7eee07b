/*
 * Heidenhain Q parameters that the reading syntax stores: Q0-Q99 (Variables) and the retained
 * QR0-QR499 (QRVariables).
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Heidenhain;

/// <summary>
/// Heidenhain Q 参数表。
/// </summary>
public class HeidenhainQParameterTable : INcDependency, IMakeXmlSource, EvaluationSyntaxs.Evaluation.IVariableLookup
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new HeidenhainQParameterTable(d));

    public static string XName => nameof(HeidenhainQParameterTable);

    /// <summary>Q 号 → 值。</summary>
    public Dictionary<int, double> Variables { get; set; } = new();

    /// <summary>QR 号 → 值。</summary>
    public Dictionary<int, double> QRVariables { get; set; } = new();

    /// <summary>
    /// Overwrites any value already stored under the same Q number. QR numbers are kept apart, so
    /// Q5 and QR5 never collide.
    /// </summary>
    public void SetVariable(int q, double value) => Variables[q] = value;

    public void SetQRVariable(int qr, double value) => QRVariables[qr] = value;

    /// <summary>Q 号的值，供后续程序段的表达式读取；其他键为 null。</summary>
    public double? Get(string key) => App.Motion.QPrefixParser.TryParseQNumber(key, out int q) && Variables.TryGetValue(q, out var v) ? v : null;

    public HeidenhainQParameterTable() { }

    /// <summary>
    /// Reads the Q entries first, then the QR entries. Within each set, a later element with a
    /// repeated number overwrites the earlier one.
    /// </summary>
    public HeidenhainQParameterTable(XElement src)
    {
        Read(src, nameof(Variables), Variables);
        Read(src, nameof(QRVariables), QRVariables);
    }

    /// <summary>
    /// Each element needs both a name and a value attribute. A missing attribute throws
    /// NullReferenceException, and text XmlConvert cannot parse throws FormatException, so a bad
    /// entry aborts the whole load.
    /// </summary>
    static void Read(XElement src, string name, Dictionary<int, double> target)
    {
        foreach (var e in src.Elements(name))
            target[XmlConvert.ToInt32(e.Attribute(StringTable.aName()).Value)] = XmlConvert.ToDouble(e.Attribute(StringTable.aValue()).Value);
    }

    /// <summary>
    /// Sorts by number so the output order does not depend on insertion order. The XAttribute
    /// values use XmlConvert formatting, which Read parses back.
    /// </summary>
    static IEnumerable<XElement> Write(string name, Dictionary<int, double> source)
        => source.OrderBy(p => p.Key).Select(p => new XElement(name,
            new XAttribute(StringTable.aName(), p.Key), new XAttribute(StringTable.aValue(), p.Value)));

    /// <summary>
    /// Q and QR entries sit side by side under one element and are told apart only by element name.
    /// The directory, file and exhibition arguments are not used.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, Write(nameof(Variables), Variables), Write(nameof(QRVariables), QRVariables));
}
