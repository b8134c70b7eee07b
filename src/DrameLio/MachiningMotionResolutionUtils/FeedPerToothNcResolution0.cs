/*
 * Supplies the motion step resolution for machining: a 1 mm linear and 15° rotary step by default,
 * which AdjustResolution can replace with the feed distance per tooth. Other resolution queries
 * pass the current values to App.Motion.CoreInterop. Serialization writes only an empty element
 * named XName.
 */
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace DrameLio.MachiningMotionResolutionUtils;

public class FeedPerToothNcResolution0 : IMachiningMotionResolution, IMakeXmlSource, IToXElement
{
    public static string XName => nameof(FeedPerToothNcResolution0);

    public object         MillingToolFluteMap { get; set; }

    public FeedPerToothNcResolution0()
    {
    }

    public FeedPerToothNcResolution0(XElement src)
    {

    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => ToXElement();

    public XElement ToXElement()
        => new (XName);

    public double LinearResolution_mm { get; private set; } = 1;

    public double RotaryResolution_rad { get; private set; } = MathUtil.ToRad(15);

    public double RotaryResolution_deg
    {
        get => MathUtil.ToDeg(RotaryResolution_rad);
        set => RotaryResolution_rad = MathUtil.ToRad(value);
    }

    public double RotaryAxisResolution_rad => App.Motion.CoreInterop.MotionResolutionRotaryAxisResolutionRad(ToLibraryState());

    /// <summary>No duration rule (as the fixed resolution): null.</summary>
    public int? GetStepNumByDuration(TimeSpan duration, double travel_mm)
        => App.Motion.CoreInterop.MotionResolutionStepNumByDuration(ToLibraryState(), duration.Ticks, travel_mm, out var c) == 0 ? null : c;

    App.Motion.CoreInterop.MotionResolution ToLibraryState()
        => new() { LinearStep = LinearResolution_mm, Scale = RotaryResolution_rad, RotaryStep = 1.0 };

    /// <summary>
    /// With positive speed, feedrate and flute count, the linear step becomes the feed per tooth,
    /// feedrate × 2π / (speed × flutes). For example, 10 mm/s at 20π rad/s (600 rpm) with 2 flutes
    /// gives 0.5 mm, and the rotary limit is lifted to infinity. Any non-positive input restores
    /// the defaults.
    /// </summary>
    public void AdjustResolution(int fluteNum, double feedrate_mmds, double spindleSpeed_radds)
    {
        if (spindleSpeed_radds > 0 && feedrate_mmds > 0 && fluteNum > 0)
        {
            LinearResolution_mm = feedrate_mmds * (Math.PI * 2) / (spindleSpeed_radds * fluteNum);
            RotaryResolution_rad = double.PositiveInfinity;
        }
        else
        {
            LinearResolution_mm = 1;
            RotaryResolution_rad = MathUtil.ToRad(15);
        }
    }
}
