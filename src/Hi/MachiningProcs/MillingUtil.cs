/*
 * Milling helpers: two feed conversions delegate to NativeMotionApi, and one turns feed per tooth
 * back into a feedrate in closed form. A fourth method either keeps a workpiece-resolution z-to-dz
 * list or rebuilds one from the flute contour. The methods hold no state and can be called in any
 * order.
 */
using System.Collections.Generic;

using App.Motion;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.Milling.Engagements;

using static System.Math;

namespace Hi.MachiningProcs;


public static class MillingUtil
{
    public static double GetFeedPerCycle_mm(double feedrate_mmds, double spindleSpeed_radds)
    {
        return NativeMotionApi.MotionStepFeedPerCycleMm(feedrate_mmds, spindleSpeed_radds);
    }
    public static double GetFeedPerTooth_mm(double feedrate_mmds, 
                                            double spindleSpeed_radds,
                                            int fluteNum)
    {
           return NativeMotionApi.MotionStepFeedPerToothMm(feedrate_mmds, spindleSpeed_radds, fluteNum); 
    }
    
    
    public static double GetFeedrate_mmds(double feedPerTooth_mmdrev,
                                          double spindleSpeed_radds,
                                          int fluteNum)
    {
        // Spindle speed is in rad/s, so dividing by 2π gives rev/s. For example, 0.1 mm per tooth
        // at 2π rad/s (1 rev/s) with 4 flutes gives 0.4 mm/s.
        return feedPerTooth_mmdrev * spindleSpeed_radds * fluteNum / (2 * PI);
    }


    
    public static SortedList<double, double> GetFluteZToDzListByGapResolutionSwitch(
        SortedList<double, double> fluteZToDzListByWorkpieceResolution,
        double workpieceResolution,
        box3d_t boundingBoxOnToolRunningCoordinate,
         List<PairZr> fluteZAscendentZrContour)
    {
        
        SortedList<double, double>
            ret = fluteZToDzListByWorkpieceResolution;
        var b3rc = boundingBoxOnToolRunningCoordinate;
        // The gap is a quarter of the box height in z. A box from z=0 to z=8 gives dzGap 2, so a
        // workpiece resolution of 3 triggers the rebuild while 1 keeps the input list.
        var dzGap = (b3rc.Max.z - b3rc.Min.z)
            / 4.0;
        if (workpieceResolution > dzGap)
        {
            // Contour points whose Z lies within the box z range become layer heights. That list
            // is trimmed to Min.z..Max.z with interpolated ends, using identity, sum and product
            // functions on doubles, and is then converted to a z-to-dz list at dzGap.
            ret = MillingEngagementUtil.GetZToDzList(
                ListUtil.GetSubListWithInterpolatedHeadAndTail<double>(
                    MillingEngagementUtil.GetLayerHeights(
                        ListUtil.GetListByKeyBoundary<double, PairZr>(
                            fluteZAscendentZrContour, r => r.Z,
                            b3rc.Min.z, true, b3rc.Max.z, true)),
                    b3rc.Min.z, b3rc.Max.z,
                    z => z, (lz, a) => lz + a, (lz, z) => lz * z),
                dzGap);
        }

        // Without a rebuild, the caller gets back the same list instance it passed in.
        return ret;
    }

}
