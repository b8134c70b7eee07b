/*
 * Builds a set of flute contours spaced evenly around the tool axis from one baseline contour,
 * each copy turned by an equal angular step added to the baseline's offset angle. The list is
 * cached and reused while the track count, the offset angle and the baseline's side and bottom
 * contour objects stay the same. Setters, UpdateByContent and ClearCache drop the cache. XML
 * reading accepts three element names, and writing uses XName.
 */
namespace Hi.Milling.FluteContours;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;

[DisplayName("Uniform Fluting")]
public class UniformFluting : IFluting, IMakeXmlSource, IExpandToBox3d, IUpdateByContent, IClearCache, IGetFluteNum {
    #region Xml

    public static void Reg(XFactory? factory = null) {
        factory ??= XFactory.Default;
        FluteContour.Reg(factory);
        // TryAdd keeps any generator already registered under a name, so calling Reg more than
        // once is harmless.
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res)
            => new UniformFluting(src, baseDirectory, progress, res));
        factory.Generators.TryAdd(日本語.UniformFluting, (src, baseDirectory, relFile, progress, res)
            => new UniformFluting(src, baseDirectory, progress, res));
        factory.Generators.TryAdd(日本語.旧一様ねじれ溝加工, (src, baseDirectory, relFile, progress, res)
            => new UniformFluting(src, baseDirectory, progress, res));
    }

    public static string XName => 日本語.多刃工具一様ねじれ溝加工;

    public UniformFluting(XElement src, string baseDirectory, IProgress<IMessage>? progress, object[] res) {
        // The trackNum element must be present. The contour is read from baselineOneContour, then
        // from singleContour; with neither, it stays null and GetFluteContourList returns an empty
        // list.
        TrackNum = XmlConvert.ToInt32(src.Element(日本語.trackNum)!.Value);
        if (src.Element(日本語.baselineOneContour) != null) {
            BaselineOneContour = XFactory.GenByChild<FluteContour>(
                src.Element(日本語.baselineOneContour)!, baseDirectory, progress, true, res);
        } else if (src.Element(日本語.singleContour) != null) {
            BaselineOneContour = XFactory.GenByChild<FluteContour>(
                src.Element(日本語.singleContour)!, baseDirectory, progress, true, res);
        }
    }

    public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly) {
        // Always writes the baselineOneContour element, even when the source used singleContour. A
        // null contour gives an empty element.
        var xSrc = new XElement(XName,
            new XElement(日本語.trackNum, TrackNum),
            new XElement(日本語.baselineOneContour, BaselineOneContour?.MakeXmlSource(
                baseDirectory, null, exhibitionOnly))
        );
        return xSrc;
    }

    public IFluting Duplicate(IGetZrList zrListHost) {
        // The cache is not copied, so the duplicate builds its list on first use.
        var fluting = new UniformFluting {
            TrackNum = TrackNum,
            BaselineOneContour = BaselineOneContour?.Duplicate(zrListHost)
        };

        return fluting;
    }

    #endregion Xml

    public UniformFluting() {
    }

    private int _trackNum = 2;
    public int TrackNum {
        get => _trackNum;
        set {
            if (_trackNum == value)
                return;
            _trackNum = value;
            ClearCache();
        }
    }

    public int GetFluteNum() => TrackNum;

    private FluteContour? _baselineOneContour;

    public FluteContour? BaselineOneContour {
        get => _baselineOneContour;
        set {
            if (_baselineOneContour == value)
                return;
            _baselineOneContour = value;
            ClearCache();
        }
    }

    public double BaselineFluteOffsetAngle_deg {
        // NaN without a baseline contour, and the setter then does nothing.
        get => BaselineOneContour?.FluteOffsetAngle_deg ?? double.NaN;
        set {
            if (BaselineOneContour is { } fc) {
                if (fc.FluteOffsetAngle_deg == value)
                    return;
                // This changes the shared contour in place, bypassing the BaselineOneContour
                // setter, so the cache must be cleared here.
                fc.FluteOffsetAngle_deg = value;
                ClearCache();
            }
        }
    }

    private sealed record FluteListCache(int TrackNum, double AngleRad, IWorkingContour SideContour,
        IWorkingContour BottomContour, List<FluteContour> Contours);

    private FluteListCache? _cacheKey;

    public List<FluteContour> GetFluteContourList() {
        var baselineOneContour = BaselineOneContour;
        if (baselineOneContour == null)
            return new();

        //比較に使用するのでローカル変数に取得しておく.
        var baselineFluteOffsetAngle_rad = baselineOneContour.FluteOffsetAngle_rad;
        var baseSideContour = baselineOneContour.BaseSideContour;
        var baseBottomContour = baselineOneContour.BaseBottomContour;

        //フルート数をローカル変数に取得しておく.
        var trackNum = TrackNum;

        // The contours are compared by reference. Using Equals on the angle lets NaN match NaN.
        if (_cacheKey is {} cacheKey
            && cacheKey.TrackNum == trackNum
            && cacheKey.AngleRad.Equals(baselineFluteOffsetAngle_rad)
            && cacheKey.SideContour == baseSideContour
            && cacheKey.BottomContour == baseBottomContour) {
            // The cached list instance itself is returned, so changes a caller makes to it persist
            // in the cache.
            return cacheKey.Contours;
        }

        // With 3 tracks and an offset of 0.1 rad, the angles are 0.1, about 2.194 and about 4.289
        // rad. A count of 0 gives an empty list without dividing, and a negative count throws.
        var contours = Enumerable.Range(0, trackNum)
            .Select(i => {
                double angle_rad = i * Math.PI * 2 / trackNum;
                return new FluteContour(baselineOneContour, baselineFluteOffsetAngle_rad + angle_rad);
            })
            .ToList();

        _cacheKey = new(trackNum, baselineFluteOffsetAngle_rad, baseSideContour, baseBottomContour, contours);

        return contours;
    }

    public void ClearCache() {
        _cacheKey = null;
        // Also clears the baseline contour's own cache.
        BaselineOneContour?.ClearCache();
    }

    public void UpdateByContent() {
        ClearCache();
    }

    public void ExpandToBox3d(ref box3d_t dst) {
        // Builds the flute list if needed, so the box covers every rotated flute.
        foreach (var contour in GetFluteContourList()) {
            contour.ExpandToBox3d(ref dst);
        }
    }

}
