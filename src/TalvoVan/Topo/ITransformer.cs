/*
 * Transformers return a mat4d_t matrix, its inverse via a separate call, and a clone.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace TalvoVan.Topo
{
    public interface ITransformer : IMakeXmlSource, IToPresentDto
    {
        mat4d_t GetMat();
        mat4d_t GetMatInv();
        ITransformer Clone();
    }
}
