/*
 * Duplicable minimum and maximum feed-per-tooth bounds, returned as doubles.
 */
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.NcOpt
{
	public interface IFeedPerToothOptLimit : IMakeXmlSource, IDuplicate
	{
		double GetMinFeedPerTooth_mm();

		double GetMaxFeedPerTooth_mm();
	}
}
