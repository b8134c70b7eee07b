/*
 * Obsolete claim holding one ProgramXyz vector, which ToString prints after two fixed label
 * strings.
 */
using System;
using Hi.Geom;
using wa;

namespace Hi.NcParsers.Claims
{
    [Obsolete]
    public class ProgramXyzClaim : IProgramXyzClaim
    {
        public Vec3d ProgramXyz { get; set; }

        public override string ToString()
        {
            return $"{acp.Ih()}{acp.II()}{ProgramXyz}";
        }
    }
}
