/*
 * A getter for an ICuttingPara that is itself an IMakeXmlSource.
 */
using Hi.Common.XmlUtils;

namespace Hi.MillingForces.Fittings
{
	public interface IGetCuttingPara : IMakeXmlSource
	{
		ICuttingPara GetCuttingPara();
	}
}
