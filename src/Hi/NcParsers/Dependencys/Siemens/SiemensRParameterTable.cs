/*
 * Siemens R parameters (R0, R1, ...) that carry over between programs. Keys from the Siemens
 * expression parser name an R parameter as SiemensVariableExt followed by its number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Siemens;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// Siemens R 参数表。
/// </summary>
public class SiemensRParameterTable : INcDependency, IMakeXmlSource, IVariableLookup
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new SiemensRParameterTable(d));

    public static string XName => nameof(SiemensRParameterTable);

    /// <summary>R 号 → 值。</summary>
    public Dictionary<int, double> Variables { get; set; } = new();

    public SiemensRParameterTable() { }

    public SiemensRParameterTable(XElement src)
    {
        foreach (var e in src.Elements(nameof(Variables)))
            Variables[XmlConvert.ToInt32(e.Attribute(StringTable.aName()).Value)] = XmlConvert.ToDouble(e.Attribute(StringTable.aValue()).Value);
    }

    public double? GetVariable(int id) => Variables.TryGetValue(id, out var v) ? v : null;

    public void SetVariable(int id, double value) => Variables[id] = value;

    /// <summary>键为 <see cref="NcStdNameKeyWords.SiemensVariableExt"/> 加 R 号；其他键为 null。</summary>
    public double? Get(string key)
        => key != null && key.StartsWith(NcStdNameKeyWords.SiemensVariableExt)
           && int.TryParse(key.AsSpan(NcStdNameKeyWords.SiemensVariableExt.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int id)
            ? GetVariable(id) : null;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, Variables.OrderBy(p => p.Key).Select(p => new XElement(nameof(Variables),
            new XAttribute(StringTable.aName(), p.Key), new XAttribute(StringTable.aValue(), p.Value))));
}
