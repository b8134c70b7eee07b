/*
 * Declares a flute contour container that lists its contours and duplicates itself for an
 * IGetZrList host.
 */
using System.Collections.Generic;
using Hi.Geom;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Milling.FluteContours
{
    public interface IContourTray : IMakeXmlSource, IExpandToBox3d, IUpdateByContent, IClearCache, IGetFluteNum
    {
        List<FluteContour> GetFluteContourList();
        IContourTray Duplicate(IGetZrList zrListHost);
    }

}
