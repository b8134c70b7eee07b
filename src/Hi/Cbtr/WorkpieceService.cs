using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.NcMech.Solids;
using Hi.NcMech.Workpieces;

namespace Hi.Cbtr;

/// <summary>
/// The workpiece side of a machining session: the workpiece the steps cut and the resolution of
/// its model. The volume model itself (the meshed geometry the strip positions attach to) belongs
/// to the material-removal stage.
/// </summary>
public class WorkpieceService
{
    public WorkpieceService(Workpiece workpiece)
    {
        Workpiece = workpiece;
    }

    public Workpiece Workpiece { get; }

    /// <summary>The finest cube width of the workpiece model [mm]: the workpiece's initial resolution.</summary>
    public double BottomResolution => Workpiece.InitResolution;

    CubeTree builtMeshedGeom;

    /// <summary>The stock model if it is built; null otherwise.</summary>
    public CubeTree BuiltMeshedGeom => builtMeshedGeom;

    /// <summary>The stock model, built at the first call from the workpiece's initial geometry at <see cref="BottomResolution"/>,
    /// no finer than the licence's grid width over the workpiece's reference size.</summary>
    public CubeTree GetOrBuildMeshedGeom(CancellationToken cancellationToken, IProgress<IMessage> progress)
    {
        lock (this)
        {
            if (builtMeshedGeom != null)
                return builtMeshedGeom;
            double referenceSize_mm = TryGetReferenceBox_mm(Workpiece?.InitGeom, out var x, out var y, out var z) ? Math.Max(x, Math.Max(y, z)) : 0;
            return BuildMeshedGeom(Math.Max(BottomResolution, Hi.Licenses.LicenseCaps.LicensedGridWidth_mm(referenceSize_mm)));
        }
    }

    /// <summary>Builds the stock model from the workpiece's initial geometry with the cube width <paramref name="resolution_mm"/>.</summary>
    internal CubeTree BuildMeshedGeom(double resolution_mm)
    {
        lock (this)
            return builtMeshedGeom = Workpiece?.InitGeom switch
            {
                IGetStl stl => CubeTree.FromStl(stl.GetStl(), resolution_mm),
                IExpandToBox3d geom => CubeTree.FromBox(new box3d_t(geom), resolution_mm),
                _ => null,
            };
    }

    /// <summary>Detaches the retired strip positions from the stock model and disposes them in the background.</summary>
    public void RetireAttachments(IEnumerable<IDisposable> retiring)
    {
        BuiltMeshedGeom?.Detach(retiring);
        CubeTree.DisposeBackground(retiring);
    }

    Solid initSolid, idealSolid;

    /// <summary>The solid of the workpiece's initial geometry.</summary>
    public Solid InitSolid => initSolid ??= Workpiece?.InitGeom is IGetStl geom ? new Solid(geom) : null;

    /// <summary>The solid of the workpiece's ideal (finished) geometry.</summary>
    public Solid IdealSolid => idealSolid ??= Workpiece?.IdealGeom is { } geom ? new Solid(geom) : null;

    /// <summary>The initial geometry's edges where it is not closed (where the stock found an odd count of crossings); null when none.</summary>
    public IDisplayee ConstructionDefectDisplayee => BuiltMeshedGeom is { OpenColumnCount: > 0 } && InitSolid?.GetStl() is { } stl
        ? new FuncDisplayee(bind => Tri3dDispUtil.ToLineDrawing(stl.Tris).Display(bind))
        : null;

    /// <summary>Drops the stock model and the initial solid; the next call builds them anew from the initial geometry.</summary>
    public void ClearRawGeomCache() { lock (this) { builtMeshedGeom = null; initSolid = null; } }

    public void ClearIdealGeomCache() => idealSolid = null;

    /// <summary>Draws the stock if it is built; otherwise starts building it and returns.</summary>
    public void DisplayMeshedGeomWithoutWaiting(Bind bind, IProgress<object> progress)
    {
        if (BuiltMeshedGeom is { } stock)
            Tri3dDispUtil.GetFaceDrawing(stock.GetStl().Tris).Display(bind);
        else
            Task.Run(() => GetOrBuildMeshedGeom(CancellationToken.None, null));
    }

    /// <summary>Expands <paramref name="dst"/> by the stock's box if it is built; otherwise starts building it.</summary>
    public void ExpandToMeshedGeomBox3dWithoutWaiting(ref box3d_t dst, IProgress<object> progress)
    {
        if (BuiltMeshedGeom is { } stock)
            stock.ExpandToBox3d(ref dst);
        else
            Task.Run(() => GetOrBuildMeshedGeom(CancellationToken.None, null));
    }

    /// <summary>
    /// Removes <paramref name="geomBoolCache"/>'s body from the stock, then takes the cutter's engagement at the step's end pose
    /// (<paramref name="engagement"/>, a layer per entry of <paramref name="fluteZToDzList"/>) against what remains; the contact
    /// contours come from it.
    /// </summary>
    public Substraction Substract(GeomBoolCache geomBoolCache, MachineMotionStep step, MillingCutter cutter,
        SortedList<double, double> fluteZToDzList, int rotationDivisionNum, out LayerMillingEngagement engagement)
    {
        var stock = GetOrBuildMeshedGeom(CancellationToken.None, null);
        var tris = geomBoolCache?.GetTris();
        double removed_mm3 = stock != null && tris is { Count: > 0 } ? stock.Remove(tris) : 0;
        engagement = null;
        var contours = new List<List<vec3d_t>>();
        if (stock != null && step?.SeqOnWorkpieceGeomCoordinate != null && cutter?.ShaperProfile?.GetZrList() is { Count: > 1 } zrs)
        {
            var toWorkpieceGeom = step.CdnTransformToolRunningToWorkpieceGeom;
            var zToDz = fluteZToDzList ?? MillingEngagementUtil.GetZToDzList(MillingEngagementUtil.GetLayerHeights(zrs), stock.Resolution);
            engagement = MillingEngagementUtil.GetLayerMillingEngagement(stock, zrs, zToDz, toWorkpieceGeom, rotationDivisionNum);
            contours = MillingEngagementUtil.GetContactContours(engagement, toWorkpieceGeom);
        }
        return new Substraction(contours, removed_mm3);
    }

    /// <summary>The size of <paramref name="geom"/>'s bounding box in whole millimetres, rounded up.</summary>
    public static bool TryGetReferenceBox_mm(IMakeXmlSource? geom, out uint x_mm, out uint y_mm, out uint z_mm)
    {
        x_mm = y_mm = z_mm = 0;
        if (geom is not IExpandToBox3d expandable)
            return false;
        var box = box3d_t.ReversedPoleBox;
        expandable.ExpandToBox3d(ref box);
        if (box.IsReversedPoleBox || !box.IsFinite)
            return false;
        var dim = box.Dim;
        x_mm = (uint)Math.Ceiling(dim.x);
        y_mm = (uint)Math.Ceiling(dim.y);
        z_mm = (uint)Math.Ceiling(dim.z);
        return true;
    }
}
