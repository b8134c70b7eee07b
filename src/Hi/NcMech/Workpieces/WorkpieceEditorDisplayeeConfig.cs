/*
 * Holds the display settings of a workpiece editor (three rendering modes and four visibility
 * flags) and converts them to and from XML. Reg adds a generator under XName that rebuilds an
 * object through the XElement constructor. MakeXmlSource writes each property as a child element
 * that the constructor reads back.
 */
using System;
using System.Xml.Linq;

using Hi.Common.XmlUtils;
using Hi.Common.Messages;

using Hi.NcMech.Solids;
using Hi.NcMech.Workpieces;

namespace Hi.NcMech.Workpieces;

/// <summary>
/// 工件编辑器显示对象配置。
/// </summary>
public class WorkpieceEditorDisplayeeConfig : IMakeXmlSource
{
    /// <summary>
    /// 注册显式构造。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        // When no factory is passed, the registration goes to XFactory.Default.
        factory ??= XFactory.Default;
        // Solid's registration runs on the same factory before this type's generator is added.
        Solid.Reg(factory);

        // TryAdd keeps any generator already stored under XName, so calling Reg again leaves the
        // earlier entry in place.
        factory.Generators.TryAdd(
            XName,
            (element, _, _, _, _) => new WorkpieceEditorDisplayeeConfig(element));
    }

    public static string XName => "WorkpieceEditorDisplayeeConfig";

    public WorkpieceEditorDisplayeeConfig()
    {
    }

    public WorkpieceEditorDisplayeeConfig(XElement? element)
    {
        // A null element leaves every property at its initializer default.
        if (element == null)
            return;
        var drgm = element.Element("RawGeomRenderingMode");
        // A missing child gives Off. A present child is parsed by member name (or number) with
        // Enum.Parse, which throws on unrecognized text.
        RawGeomRenderingMode = drgm == null
            ? Solid.RenderingModeEnum.Off
            : (Solid.RenderingModeEnum)Enum.Parse(
                typeof(Solid.RenderingModeEnum),
                drgm.Value);
        var digm = element.Element("IdealGeomRenderingMode");
        IdealGeomRenderingMode = digm == null
            ? Solid.RenderingModeEnum.Off
            : (Solid.RenderingModeEnum)Enum.Parse(
                typeof(Solid.RenderingModeEnum),
                digm.Value);
        var dfrm = element.Element("FixtureRenderingMode");
        FixtureRenderingMode = dfrm == null
            ? Solid.RenderingModeEnum.Off
            : (Solid.RenderingModeEnum)Enum.Parse(
                typeof(Solid.RenderingModeEnum),
                dfrm.Value);
        var d1 = element.Element("ShowGeomAnchor");
        // A missing child yields true, matching the property default. A present child must read
        // "true" or "false" in any letter case, or bool.Parse throws.
        ShowGeomAnchor = d1 == null || bool.Parse((string?)d1.Value ?? string.Empty);
        var d2 = element.Element("ShowProgramZeroAnchor");
        ShowProgramZeroAnchor = d2 == null || bool.Parse((string?)d2.Value ?? string.Empty);
        // If ShowFixtureMount is absent, ShowToolMounting is read instead. If both are missing,
        // the flag is false.
        var d3 = element.Element("ShowFixtureMount")
            ?? element.Element("ShowToolMounting");
        ShowFixtureMount = d3 != null && bool.Parse((string?)d3.Value ?? string.Empty);
        var d4 = element.Element("ShowMeshedGeom")
            ?? element.Element("ShowMeshSurface");
        ShowMeshedGeom = d4 != null && bool.Parse((string?)d4.Value ?? string.Empty);
    }

    /// <summary>
    /// The three parameters are not used. Enums are written as member names and bools as
    /// "true"/"false", which the constructor's parsers accept.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) =>
        new(
            XName,
            new XElement("RawGeomRenderingMode", RawGeomRenderingMode),
            new XElement("IdealGeomRenderingMode", IdealGeomRenderingMode),
            new XElement("FixtureRenderingMode", FixtureRenderingMode),
            new XElement("ShowGeomAnchor", ShowGeomAnchor),
            new XElement("ShowProgramZeroAnchor", ShowProgramZeroAnchor),
            new XElement("ShowFixtureMount", ShowFixtureMount),
            new XElement("ShowMeshedGeom", ShowMeshedGeom));

    /// <summary>
    /// 毛坯渲染方式。
    /// </summary>
    public Solid.RenderingModeEnum RawGeomRenderingMode { get; set; } =
        Solid.RenderingModeEnum.Off;

    /// <summary>
    /// 理想工件渲染方式。
    /// </summary>
    public Solid.RenderingModeEnum IdealGeomRenderingMode { get; set; } =
        Solid.RenderingModeEnum.Off;

    /// <summary>
    /// 夹具渲染方式。
    /// </summary>
    public Solid.RenderingModeEnum FixtureRenderingMode { get; set; } =
        Solid.RenderingModeEnum.Off;

    /// <summary>
    /// 是否显示工件锚点。
    /// </summary>
    public bool ShowGeomAnchor { get; set; } = true;

    /// <summary>
    /// 是否显示程序零点锚点。
    /// </summary>
    public bool ShowProgramZeroAnchor { get; set; } = true;

    /// <summary>
    /// 是否显示夹具安装点。
    /// </summary>
    public bool ShowFixtureMount { get; set; } = false;

    /// <summary>
    /// 是否显示网格化几何。
    /// </summary>
    public bool ShowMeshedGeom { get; set; } = false;
}
