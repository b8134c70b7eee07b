/*
 * Obsolete claim holding one McXyz vector, which ToString prints after two fixed label strings.
 */
using System;
using Hi.Geom;
using wa;

namespace Hi.NcParsers.Claims
{
    [Obsolete]
    public class McXyzClaim : IMcXyzClaim
    {
        public Vec3d McXyz { get; set; }

        public override string ToString()
        {
            return $"{acp.Ii()}{acp.IJ()}{McXyz}";
        }
    }
}
