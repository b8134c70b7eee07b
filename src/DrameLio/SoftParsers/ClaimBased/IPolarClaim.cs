/*
 * Polar claim contract whose default members derive two other views of ProgramPolarRxcz, each
 * stored back into it on set.
 */
using Hi.GeometrySimulation;
using Hi.Geom;
using DrameLio.Args;

namespace DrameLio.SoftParsers.ClaimBased
{
	public interface IPolarClaim : IClaim
	{
		PolarModeDirEnum PolarModeDir { get; set; }
		Vec3d InitProgramPolarRxcz { get; set; }
		Vec3d ProgramPolarRxcz { get; set; }
		Vec3d CodePolarDxcz
		{
			// X is doubled for the code view and halved back on set, so a stored 5 reads as 10.
			get => new(ProgramPolarRxcz.X * 2, ProgramPolarRxcz.Y, ProgramPolarRxcz.Z);
			set => ProgramPolarRxcz = new(value.x / 2, value.y, value.z);
		}
		Vec3d CentralProgramPolarRxcz
		{
			// The central view adds InitProgramPolarRxcz on get and subtracts it on set.
			get => InitProgramPolarRxcz + ProgramPolarRxcz;
			set => ProgramPolarRxcz = value - InitProgramPolarRxcz;
		}
	}
}
