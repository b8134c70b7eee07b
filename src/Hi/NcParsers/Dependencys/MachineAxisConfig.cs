/*
 * The machine's axes by name with their type. A rotary axis registered as ModularRotary counts
 * as rotary and is read out modulo one turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys;

/// <summary>
/// 机床轴构成。
/// </summary>
public class MachineAxisConfig : IMachineAxisConfig
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new MachineAxisConfig(d));

    public static string XName => nameof(MachineAxisConfig);

    /// <summary>轴名 → 轴类型，按登记顺序。</summary>
    readonly List<KeyValuePair<string, AxisType>> _axes = new();

    public IEnumerable<string> AxisNames => _axes.Select(p => p.Key);

    /// <summary>
    /// FirstOrDefault yields a default pair with a null Key when no axis matches. The pattern
    /// therefore gives null for an unknown name, so IsRotaryAxis and IsModularRotary both answer
    /// false for it.
    /// </summary>
    AxisType? TypeOf(string axisName) => _axes.FirstOrDefault(p => p.Key == axisName) is { Key: not null } p ? p.Value : null;

    public bool IsRotaryAxis(string axisName) => TypeOf(axisName) is AxisType.Rotary or AxisType.ModularRotary;

    public bool IsModularRotary(string axisName) => TypeOf(axisName) == AxisType.ModularRotary;

    /// <summary>
    /// Re-setting an axis replaces its type in place, so the registration order is kept. For
    /// example, setting X, then Y, then X again leaves the order X, Y.
    /// </summary>
    public void SetAxis(string axisName, AxisType type)
    {
        int i = _axes.FindIndex(p => p.Key == axisName);
        if (i >= 0) _axes[i] = new(axisName, type);
        else _axes.Add(new(axisName, type));
    }

    /// <summary>
    /// Removes every entry with that name. Nothing happens if the name is absent.
    /// </summary>
    public void RemoveAxis(string axisName) => _axes.RemoveAll(p => p.Key == axisName);

    public MachineAxisConfig() { }

    public MachineAxisConfig(XElement src)
    {
        // Entries whose value does not parse as an AxisType are skipped silently. A missing name
        // attribute throws, and a repeated name keeps its first position but takes the later type.
        foreach (var e in src.Elements(StringTable.aAxisParam()))
            if (Enum.TryParse(e.Attribute(StringTable.aValue())?.Value, out AxisType type))
                SetAxis(e.Attribute(StringTable.aName()).Value, type);
    }

    /// <summary>
    /// Writes the axes in registration order with the enum name as text, so reading the XML back
    /// restores both order and types.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, _axes.Select(p => new XElement(StringTable.aAxisParam(),
            new XAttribute(StringTable.aName(), p.Key), new XAttribute(StringTable.aValue(), p.Value))));
}
