/*
 * A contour keyed over a Range<double> that lists SpanContourPos4d entries and can be duplicated
 * against an IGetZrList host.
 */
using System;
using System.Collections.Generic;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Milling.FluteContours
{
	public interface IWorkingContour : IMakeXmlSource, IExpandToBox3d, IClearCache
	{
		Range<double> KeyRange { get; }

		List<SpanContourPos4d> GetSpanContourPosList();

		IWorkingContour Duplicate(IGetZrList zrListHost);
	}
}
