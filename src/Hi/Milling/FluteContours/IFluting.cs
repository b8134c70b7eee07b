/*
 * Supplies the flute contour list and a Duplicate that takes an IGetZrList host, alongside XML,
 * box, update, cache and flute-count contracts.
 */
using System.Collections.Generic;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Milling.FluteContours
{
	public interface IFluting : IMakeXmlSource, IExpandToBox3d, IUpdateByContent, IClearCache, IGetFluteNum
	{
		List<FluteContour> GetFluteContourList();

		IFluting Duplicate(IGetZrList zrListHost);
	}
}
