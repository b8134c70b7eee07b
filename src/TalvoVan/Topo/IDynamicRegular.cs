/*
 * Extends the dynamic transformer contract with one settable double Step.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace TalvoVan.Topo
{
    public interface IDynamicRegular : IDynamicTransformer
    {
        double Step { get; set; }
    }
}
