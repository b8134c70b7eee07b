/*
 * Obsolete claim for polar mode that stores a direction and two Vec3d values, and exposes two
 * views derived from them.
 */
using System;
using Hi.Geom;
using DrameLio.Args;

namespace Hi.NcParsers.Claims
{
    [Obsolete]
    public interface IPolarClaim : IClaim
    {
        PolarModeDirEnum PolarModeDir { get; set; }

        Vec3d InitProgramPolarRxcz { get; set; }

        Vec3d ProgramPolarRxcz { get; set; }

        /// <summary>
        /// The first component is doubled on read and halved on write, so a stored (5, 1, 2) reads
        /// as (10, 1, 2).
        /// </summary>
        Vec3d CodePolarDxcz
        {
            get => new(ProgramPolarRxcz.X * 2, ProgramPolarRxcz.Y, ProgramPolarRxcz.Z);
            set => ProgramPolarRxcz = new Vec3d(value.x / 2, value.y, value.z);
        }

        /// <summary>
        /// Setting this stores the difference from InitProgramPolarRxcz, so a later read returns
        /// the value that was set.
        /// </summary>
        Vec3d CentralProgramPolarRxcz
        {
            get => InitProgramPolarRxcz + ProgramPolarRxcz;
            set => ProgramPolarRxcz = value - InitProgramPolarRxcz;
        }
    }
}
