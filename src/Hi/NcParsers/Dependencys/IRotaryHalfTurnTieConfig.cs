/*
 * Returns the RotaryHalfTurnTie rule for a named axis.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
	public interface IRotaryHalfTurnTieConfig : INcDependency, IMakeXmlSource
	{
		RotaryHalfTurnTie HalfTurnTie(string axisName);
	}
}
