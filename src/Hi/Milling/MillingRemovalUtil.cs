/*
 * Moves contact contours into the tool-running frame by multiplying each vertex by a matrix, and
 * turns such contours, a moving direction and a feedrate into a removal rate.
 * GetContoursOnToolRunningCoordinate feeds a step's transform into TransformContours and keeps
 * only the contours, which are the input GetMrr_mm3ds expects.
 */
using System.Collections.Generic;
using Hi.Cbtr;
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.Milling;

public static class MillingRemovalUtil
{
    /// <summary>
    /// 将 <see cref="Substraction.ContactContours"/> 经 <see cref="MachineMotionStep.CdnTransformWorkpieceGeomToToolRunning"/> 变换到工具运行坐标系下的轮廓。
    /// </summary>
    public static List<List<vec3d_t>> GetContoursOnToolRunningCoordinate(
        this Substraction substraction,
        MachineMotionStep machineStep)
    {
        TransformContours(
            substraction.ContactContours,
            machineStep.CdnTransformWorkpieceGeomToToolRunning,
            out var list,
            out _);

        return list;
    }

    /// <summary>逐顶点变换轮廓，并给出变换后全部顶点的包围盒；输入为 <c>null</c> 时两者皆为 <c>null</c>。</summary>
    internal static void TransformContours(
        List<List<vec3d_t>> contours,
        mat4d_t transform,
        out List<List<vec3d_t>> transformedContours,
        out box3d_t? bounds)
    {
        if(contours is null)
        {
            transformedContours = null;
            bounds = null;
            return;
        }

        int contourCount = contours.Count;
        transformedContours = new(contourCount);
        // If the contours hold no points, bounds stays ReversedPoleBox rather than null; bounds is
        // null only when the input list is null.
        box3d_t box = box3d_t.ReversedPoleBox;
        for(int i = 0; i < contourCount; i++)
        {
            var contour = contours[i];
            var pointCount = contour.Count;
            List<vec3d_t> vs = new List<vec3d_t>(pointCount);
            for(int j = 0; j < pointCount; j++) {
                var point = contour[j] * transform;
                vs.Add(point);
                box = box.Expanded(point);
            }
            transformedContours.Add(vs);
        }
        bounds = box;
    }

    /// <summary>
    /// 扫掠去除率 (mm³/s)：每条轮廓以首点为锚做扇形叉积求和，投影到移动方向上，取正值的一半累加，再乘以进给 <c>feedrate_mmds</c>。
    /// </summary>
    public static double GetMrr_mm3ds(
        List<List<vec3d_t>> contoursOnToolRunningCoordinate,
        vec3d_t movingDirectionOnToolRunningCoordinate,
        double feedrate_mmds)
    {
        double sum = 0d;
        foreach(var contour in contoursOnToolRunningCoordinate)
        {
            if(contour is null || contour.Count < 3) continue;

            var anchor = contour[0];

            vec3d_t p = default;
            int count = contour.Count;
            for(int i = 1; i + 1 < count; i++)
            {
                // Each cross product taken from the anchor is twice a fan triangle's vector area.
                // For the square (0,0,0),(1,0,0),(1,1,0),(0,1,0), two crosses of (0,0,1) give
                // p=(0,0,2); with direction (0,0,1), tripData is 2, half of it is area 1, and
                // feedrate 10 gives 10 mm³/s.
                var z = (contour[i] - anchor).GetCross(contour[i + 1] - anchor);
                if(z.IsAllFinite) p += z;
            }

            var tripData = p.Dot(movingDirectionOnToolRunningCoordinate);
            // Only contours whose summed vector points along the moving direction count, so
            // reversing a contour's point order drops it. The direction is not normalized, so its
            // length scales the result.
            if(tripData <= 0d) continue;

            sum += 0.5 * tripData;
        }

        return sum * feedrate_mmds;
    }
}
