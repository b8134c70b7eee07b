/*
 * Three members contain the ToolSide bit 0x10; for example, ToolTip is 0x10 | 0x01.
 */
using System;

namespace Hi.MillingForces
{
	[Flags]
	public enum ToolObservationReference
	{
		ToolTip = 0x11,
		HolderShankMount = 0x12,
		SpindleHolderMount = 0x14,
		ProgramZero = 8,
		ToolSide = 0x10
	}
}
