using Hi.Common.XmlUtils;
using Hi.Geom;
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
