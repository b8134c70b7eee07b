/*
 * Duplicable minimum and maximum cutting-velocity bounds, each returned as a double.
 */
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.NcOpt
{
	public interface ICuttingVelocityOptLimit : IMakeXmlSource, IDuplicate
	{
		double GetMinCuttingVelocity_mmds();

		double GetMaxCuttingVelocity_mmds();
	}
}
