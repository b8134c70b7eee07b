/*
 * Describes a machining tool as an optional holder plus an optional cutter, with a length, an
 * exposed cutter height and deflection parameters. Its tip defaults to the cutter's tip and is
 * null when there is no cutter.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using TalvoVan.Topo;
using Hi.Milling.Cutters;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using Hi.NcMech.Holders;

namespace NormeTo;

public interface IMachiningTool : IDisplayee, IExpandToBox3d, IGetAsmb, IGetTopoIndex, ITopo, IGetAnchor, IGetAnchoredDisplayeeList, IGetFletchMount, IMakeXmlSource, IAbstractNote, IDuplicate, IClearCache, IGetFluteNum
{
    /// <summary>
    /// Reads and discards the XML names of the two holder types and the two cutter types; only
    /// their evaluation matters here.
    /// </summary>
    static IMachiningTool()
    {
        _ = CylindroidHolder.XName;
        _ = FreeformHolder.XName;

        _ = MillingCutter.XName;
        _ = FreeformRemover.XName;
    }
    IHolder? Holder { get; }
    ICutter? Cutter { get; }
    string? Note { get; set; }
    double SpindleMountToToolTipLength { get; }
    Anchor? ToolTip => Cutter?.CutterTip;
    double ExposedCutterHeight_mm { get; set; }
    double ExposedCutterBendingPara_umdN { get; }
    double ExposedCutterZDeflectionPara_umdN { get; }
}
