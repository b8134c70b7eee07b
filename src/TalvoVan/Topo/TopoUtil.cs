/*
 * Draws a component or grows a box using the transform found for its anchor in matMap, skipping
 * components without that interface or map entry.
 */
using System.Collections.Generic;
using Hi.Disp;
using Hi.Geom;
using Microsoft.Extensions.Localization;

namespace TalvoVan.Topo;

public static class TopoUtil
{
    public static void Display(this IGetAnchor comp, Bind bind, Dictionary<Anchor, mat4d_t> matMap){
        if (comp is IDisplayee displayee && matMap.TryGetValue(comp.GetAnchor(), out var mat)){
            // The push and the matching pop keep the anchor transform limited to this one
            // displayee's drawing.
            bind.ModelMatStack.PushMul(mat);
            displayee.Display(bind);
            bind.ModelMatStack.Pop();
        }
    }
    public static void ExpandToBox3d(this IGetAnchor comp, ref box3d_t dst, Dictionary<Anchor, mat4d_t> matMap){
        if (comp is IExpandToBox3d expand && matMap.TryGetValue(comp.GetAnchor(), out var mat))
            expand.ExpandToBox3d(mat, ref dst);
    }
}
