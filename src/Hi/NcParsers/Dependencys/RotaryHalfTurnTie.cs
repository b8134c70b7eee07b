/*
 * Two tie modes, with Positive at 0 and ProgrammedSide at 1.
 */
namespace Hi.NcParsers.Dependencys
{
	public enum RotaryHalfTurnTie
	{
		Positive,
		ProgrammedSide
	}
}
