/*
 * Bit flags for six components, with Virtual as 0; for example, Fx | Fy | Fz combine to 7.
 */
using System;

namespace Hi.MillingForces.Fittings
{
	[Flags]
	public enum SampleFlag
	{
		Virtual = 0,
		Fx = 1,
		Fy = 2,
		Fz = 4,
		Mx = 8,
		My = 0x10,
		Mz = 0x20
	}
}
