/*
 * Extension methods on ITopo that draw it or grow a bounding box by handing its anchor and
 * anchored displayee array to its assembly.
 */
using Hi.Disp;
using Hi.Geom;
using Microsoft.Extensions.Localization;
using System.Linq;

namespace TalvoVan.Topo;

public static class TopoDisplayeeUtil
{
    public static void Display(this ITopo src, Bind bind)
    {
        var asmb=src.GetAsmb();
        // Without an assembly nothing is drawn and dst stays unchanged.
        if (asmb==null) return;
        asmb.Display(bind,src.GetAnchor(),src.GetAnchoredDisplayeeList()?.ToArray());
    }
    public static void ExpandToBox3d(this ITopo src, ref box3d_t dst){
        var asmb=src.GetAsmb();
        if (asmb==null) return;
        asmb.ExpandToBox3d(ref dst,src.GetAnchor(),src.GetAnchoredDisplayeeList()?.ToArray());
    }
}
