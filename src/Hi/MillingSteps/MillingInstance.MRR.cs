/*
 * Sets the step's material removal rate: zero when the tool does not touch, otherwise computed
 * from the hull outlines, the moving direction mapped into the tool-running frame, and the actual
 * tip feedrate.
 */
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Milling;
using System.Collections.Generic;

namespace Hi.MillingSteps;

public partial class MillingInstance
{
    internal void UpdateMrr(MachineMotionStep macMotionStep, List<List<Vec3d>> hullList)
    {
        if (!this.IsTouched)
        {
            Mrr_mm3ds = 0.0f;
            return;
        }

        // A NaN feedrate or null hulls leave the previous value in place, which is NaN by default.
        if (!double.IsNaN(macMotionStep.ActualTipFeedrate_mmds) && hullList != null)
        {
            Mrr_mm3ds = MillingRemovalUtil.GetMrr_mm3ds(hullList, macMotionStep.MovingDirectionOnWorkpieceGeomCoordinate.GetMulWithoutTrans(macMotionStep.CdnTransformWorkpieceGeomToToolRunning), macMotionStep.ActualTipFeedrate_mmds);
        }
    }

    internal void OverwriteMrr(double mrr_mm3ds)
    {
        Mrr_mm3ds = mrr_mm3ds;
    }
}
