/*
 * Holds step settings that follow the feed per cutting tooth, and every value comes from
 * AdjustResolution rather than from stored data. AdjustResolution packs the fields through
 * ToLibraryState and has the library rewrite the struct for the given tooth count, feed rate and
 * spindle speed. It then copies the linear step, rotary step, spindle speed and tooth count back.
 * The XML form is an empty element, so a loaded instance starts with zero teeth and the 1 mm and
 * 15 degree defaults until AdjustResolution runs.
 */
using App.Localization;
using App.Motion;

using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Hi.Geom;

namespace DrameLio.MachiningMotionResolutionUtils;

public class FeedPerToothMachiningMotionResolution : 
    IMachiningMotionResolution {

    /// <summary>
    /// The generators ignore the source element, which matches the empty element that ToXElement
    /// writes.
    /// </summary>
    public static void Reg( Common.XmlUtils.XFactory? factory = null ) {
        factory ??= Common.XmlUtils.XFactory.Default;

        factory.Generators.TryAdd( XName, ( _, _, _, _, _ )
            => new FeedPerToothMachiningMotionResolution() );

        factory.Generators.TryAdd( StringTable.CachedString2147(), ( _, _, _, _, _ )
            => new FeedPerToothMachiningMotionResolution() );
    }

    public double LinearResolution_mm {
        get => this.linearResolution_mm;
        private set => this.linearResolution_mm = value;
    }

    public double RotaryResolution_rad {
        get => this.rotaryResolution_rad;
        private set => this.rotaryResolution_rad = value;
    }

    public double RotaryResolution_deg {
        get => MathUtil.ToDeg( this.RotaryResolution_rad );
        set => this.RotaryResolution_rad = MathUtil.ToRad( value );
    }

    public double RotaryAxisResolution_rad
        => CoreInterop.MotionResolutionRotaryAxisResolutionRad( this.ToLibraryState() );

    public double SpindleSpeed_radds {
        get => this.spindleSpeed_radds;
        private set => this.spindleSpeed_radds = value;
    }

    public int FluteNum {
        get => this.fluteNum;
        private set => this.fluteNum = value;
    }

    /// <summary>
    /// The duration is passed as ticks, and a zero return code becomes null instead of a step
    /// count.
    /// </summary>
    public int? GetStepNumByDuration( TimeSpan duration, double travel_mm ) {
        var b = this.ToLibraryState();

        int r = CoreInterop.MotionResolutionStepNumByDuration(
            b,
            duration.Ticks,
            travel_mm,
            out var c
        );

        return r == 0 ? null : c;
    }

    /// <summary>
    /// 条件変更(工具や送りや主軸回転数が変わる場合)ごとに沿う設定
    /// </summary>
    public void AdjustResolution( int fluteNum, double feedrate_mmds, double spindleSpeed_radds ) {
        var b = this.ToLibraryState();

        // The tooth count is passed in, and StepCount is copied back into FluteNum, so the stored
        // count is the value the library leaves in the struct.
        CoreInterop.MotionResolutionAdjust(
            ref b,
            fluteNum,
            feedrate_mmds,
            spindleSpeed_radds
        );

        this.LinearResolution_mm = b.LinearStep;
        this.RotaryResolution_rad = b.Scale;
        this.SpindleSpeed_radds = b.Offset;
        this.FluteNum = b.StepCount;
    }

    /// <summary>
    /// AxisCount 2, RotaryStep 1 and ResolutionTolerance 0 are fixed for this class; the four
    /// adjustable values sit in the same slots that AdjustResolution reads back.
    /// </summary>
    internal CoreInterop.MotionResolution ToLibraryState()
        => new() {
            AxisCount = 2,
            StepCount = this.FluteNum,
            LinearStep = this.LinearResolution_mm,
            Scale = this.RotaryResolution_rad,
            Offset = this.SpindleSpeed_radds,
            RotaryStep = 1.0,
            ResolutionTolerance = 0.0
        };

    #region XNamed メンバ

    public static string XName => StringTable.CachedString2148();

    #endregion XNamed メンバ

    #region IMakeXmlSource メンバ

    public XElement MakeXmlSource(
          string baseDirectory,
          string relFile,
          bool exhibitionOnly ) {
        return this.ToXElement();
    }

    #endregion IMakeXmlSource メンバ

    #region IToXElement メンバ

    /// <summary>
    /// Writes no settings, because every value here is set by AdjustResolution.
    /// </summary>
    public XElement ToXElement()
        => new( XName );

    #endregion IToXElement メンバ

    double linearResolution_mm = 1.0;

    double rotaryResolution_rad = MathUtil.ToRad( 15.0 );

    double spindleSpeed_radds = 0.0;

    int fluteNum = 0;
}
