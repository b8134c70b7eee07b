/*
 * Exposes a single getter that returns the combined coordinates as one dvec3d_t.
 */
using Hi.Geom;

namespace DrameLio.Xyzabc
{
    public interface IGetMcXyzabc
    {
        /// <summary>
        /// a,b,x,y,z
        /// </summary>
        dvec3d_t GetMcXyzabc();
    }
}
