/*
 * Holds one flag, HMustMatchTool, for a dependency check, reads it from an XML element and writes
 * it back as one; Reg registers a generator that builds the check from such an element.
 */
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Generic;

public class ToolOffsetAgreementCheck : INcDependency, IMakeXmlSource
{
    public const bool DefaultHMustMatchTool = true;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= Hi.Common.XmlUtils.XFactory.Default;

        // Only the first lambda argument, the source element, is passed on to the constructor.
        factory.Generators.TryAdd(XName, static (d, e, f, g, h) => new ToolOffsetAgreementCheck(d));
    }

    public static string XName => StringTable.LName01();

    public bool HMustMatchTool
    {
        get => _hMustMatchTool;
        set => _hMustMatchTool = value;
    }
    bool _hMustMatchTool = true;

    public ToolOffsetAgreementCheck() { }
    public ToolOffsetAgreementCheck(XElement? src)
    {
        // If the child element is missing, or bool.TryParse rejects its value, the flag keeps its
        // initial true.
        if (bool.TryParse(src?.Element(StringTable.LName02())?.Value, out var b))
        {
            HMustMatchTool = b;
        }
    }
    public XElement? MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName, new XElement(StringTable.LName02(), HMustMatchTool ? StringTable.LModel04() : StringTable.LModel05()));
    }
}
