using App.Localization;
using Hi.Common;
using Hi.Geom;

namespace Hi.NcOpt;

/// <summary>
/// Represents a compensation adjustment applied at a single motion step,
/// capturing the feedrate and tool-frame offset that were modified to bring
/// the tool onto the desired path.
/// </summary>
public class StepAdjustment
{
    /// <summary>
    /// Target feedrate at this step, in mm/s.
    /// </summary>
    public double? DstFeedrate_mmds { get; set; }
    /// <summary>
    /// DstFeedrate_mmds in mm/min.
    /// </summary>
    public double? DstFeedrate_mmdmin
    {
        get
        {
            return DstFeedrate_mmds?.SelfInvoke(r => MathUtil.Convert_mmds_To_mmdmin(r));
        }
        set
        {
            DstFeedrate_mmds = value?.SelfInvoke(r => MathUtil.Convert_mmdmin_To_mmds(r));
        }
    }
    /// <summary>
    /// Offset at this step, expressed in the tool's running frame, in mm.
    /// Each axis of this vector is the additive delta to the
    /// corresponding running axis on this line.
    /// </summary>
    public vec3d_t? CompensationOnToolRunningCoordinate_mm { get; set; }

    public StepAdjustment() { }

    public StepAdjustment(double? dstFeedrate_mmds, vec3d_t? compensationOnToolRunningCoordinate_mm)
    {
        DstFeedrate_mmds = dstFeedrate_mmds;
        CompensationOnToolRunningCoordinate_mm = compensationOnToolRunningCoordinate_mm;
    }

    public override string ToString()
    {
        return $"{StringTable.CachedString939()}{DstFeedrate_mmds}{StringTable.CachedText1()}";
    }
}
