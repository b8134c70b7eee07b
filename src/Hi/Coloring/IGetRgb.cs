/*
 * Declares a try-style colour query that writes into the referenced rgb.
 */
using Hi.Geom;

namespace Hi.Coloring
{
    public interface IGetRgb
    {
        bool TryGetRgb(ref vec3d_t rgb);
    }
}
