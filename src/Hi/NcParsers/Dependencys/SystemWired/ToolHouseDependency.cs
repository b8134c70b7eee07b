/*
 * Hands the tool house to the semantics that build tools from the program (CLSF tool records).
 * The host sets ToolHouse at run time; the XML element is empty.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using Common.XmlUtils;
using NormeTo;
using System.Xml.Linq;

/// <summary>
/// 刀具库（刀号 → 刀具）。
/// </summary>
public class ToolHouseDependency : INcDependency, IMakeXmlSource
{
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new ToolHouseDependency());
    }

    public static string XName => nameof(ToolHouseDependency);

    public MachiningToolHouse ToolHouse { get; set; }

    public ToolHouseDependency() { }

    public ToolHouseDependency(MachiningToolHouse toolHouse) => ToolHouse = toolHouse;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName);
}
