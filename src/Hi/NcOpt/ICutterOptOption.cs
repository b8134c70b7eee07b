/*
 * A host holds one settable cutter-opt option, and that option adds an EnableOpt switch to
 * feed-per-tooth limits.
 */
using Hi.Geom;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.NcOpt
{
    public interface ICutterOptLimitHost
    {
        ICutterOptOption CutterOptLimit { get; set; }
    }

    public interface ICutterOptOption : IMakeXmlSource, IFeedPerToothOptLimit, IDuplicate
    {
        bool EnableOpt { get; set; }
    }
}
