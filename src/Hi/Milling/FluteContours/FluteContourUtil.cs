/*
 * Shifts each flute contour by a setup angle, and builds face, line and STL geometry for a side
 * contour by pairing each span point with an inner point at 0.6 of its radius and triangulating
 * between the two rings.
 */
using System;
using System.Collections.Generic;
using Hi.Geom;
using Hi.Geom.Topo;
using Hi.Disp;

namespace Hi.Milling.FluteContours;

public static class FluteContourUtil {

    public static List<FluteContour> GetFluteContourList(
        this IFluting fluting,
        double setupAngle_rad
    ) {
        List<FluteContour> o = fluting?.GetFluteContourList();
        // A null list, a zero angle or a NaN angle returns the source list itself rather than a
        // copy.
        if (
            o == null ||
            setupAngle_rad == 0d ||
            double.IsNaN(setupAngle_rad)
        ) {
            return o;
        }// if.
        List<FluteContour> o_ = new List<FluteContour>(o.Count);
        // Null entries stay null, so positions match the source list.
        foreach (FluteContour i in o) o_.Add(
            i == null ? null : new FluteContour(
                i, i.FluteOffsetAngle_rad + setupAngle_rad
            )
        );
        return o_;
    }

    public static void GetDrawing(
        this ISideContour src, out Disp.Drawing faceDrawing,
        out Disp.Drawing lineDrawing, out NativeTopoStl3d topoStl
    ) {
        var spos = ((IWorkingContour)src).GetSpanContourPosList();
        var o_spos = new List<vec3d_t>(spos.Count + 1);
        var i_spos = new List<vec3d_t>(spos.Count + 1);

        foreach (var i in spos) {
            var f = Math.Sin(i.RadialAngle_rad) / 0.6;
            // f is clamped to [-1, 1] so Asin stays defined; at radial angle 0, f and da are both
            // 0.
            var da = Math.Asin(Math.Abs(f) > 1d ? Math.Sign(f) : f) - i.RadialAngle_rad;
            var p = new Polar3d(
                i.Polar.R * 0.6, i.Polar.Angle_rad + da, i.Polar.Z
            );
            i_spos.Add(new vec3d_t(p));
            o_spos.Add(new vec3d_t(i.Polar));
        }// foreach.

        var tris = new List<tri3d_t>(i_spos.Count * 2);
        // Both lists hold exactly one point per span point, so their entries pair by index.
        Tri3dUtil.GenTrisByAlignedLists(o_spos, i_spos, tris);

        faceDrawing = Tri3dDispUtil.GetFaceDrawing(tris);
        lineDrawing = Tri3dDispUtil.ToLineDrawing(tris);
        topoStl = new(new Stl(tris));
    }

}// class.
