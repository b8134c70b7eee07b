/*
 * Holds step settings that follow the feed per spindle turn. Only Scale and MinLinearResolution_mm
 * are user settings; the linear step, rotary step and spindle speed are filled in by
 * AdjustMotionResolution. Every library call packs the fields into a CoreInterop.MotionResolution
 * through ToLibraryState. Adjustment then copies LinearStep, Scale and Offset back into the
 * fields. The XML form holds just the two user settings, so a loaded instance keeps the 1 mm and
 * 15 degree defaults until AdjustMotionResolution runs.
 */
using App.Localization;
using App.Motion;

using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Geom;

namespace DrameLio.MachiningMotionResolutionUtils;

public class FeedPerCycleMachiningMotionResolution :
    IMachiningMotionResolution {

    /// <summary>
    /// Both names map to a generator that reads the source element; TryAdd keeps any registration
    /// already present, so a repeated call leaves the first one in place.
    /// </summary>
    public static void Reg( Common.XmlUtils.XFactory? factory = null ) {
        factory ??= Common.XmlUtils.XFactory.Default;

        factory.Generators.TryAdd( XName, ( src, _, _, _, _ )
            => new FeedPerCycleMachiningMotionResolution( src ) );

        factory.Generators.TryAdd( StringTable.CachedString2143(), ( src, _, _, _, _ )
            => new FeedPerCycleMachiningMotionResolution( src ) );
    }

    public double Scale {
        get => this.scale;
        set => this.scale = value;
    }

    public double LinearResolution_mm {
        get => this.linearResolution_mm;
        private set => this.linearResolution_mm = value;
    }

    public double MinLinearResolution_mm {
        get => this.minLinearResolution_mm;
        set => this.minLinearResolution_mm = value;
    }

    public double RotaryResolution_rad {
        get => this.rotaryResolution_rad;
        private set => this.rotaryResolution_rad = value;
    }

    public double RotaryResolution_deg {
        get => MathUtil.ToDeg( this.RotaryResolution_rad );
        private set => this.RotaryResolution_rad = MathUtil.ToRad( value );
    }

    public double RotaryAxisResolution_rad
        => CoreInterop.MotionResolutionRotaryAxisResolutionRad( this.ToLibraryState() );

    public double SpindleSpeed_radds {
        get => this.spindleSpeed_radds;
        private set => this.spindleSpeed_radds = value;
    }

    /// <summary>
    /// Passes 0 as the tooth count and reads back three slots: LinearStep into LinearResolution_mm,
    /// Scale into RotaryResolution_rad and Offset into SpindleSpeed_radds; Scale and
    /// MinLinearResolution_mm go in as inputs and stay unchanged.
    /// </summary>
    public void AdjustMotionResolution( double feedrate_mmds, double spindleSpeed_radds ) {
        var b = this.ToLibraryState();

        CoreInterop.MotionResolutionAdjust(
            ref b,
            0,
            feedrate_mmds,
            spindleSpeed_radds
        );

        this.LinearResolution_mm = b.LinearStep;
        this.RotaryResolution_rad = b.Scale;
        this.SpindleSpeed_radds = b.Offset;
    }

    /// <summary>
    /// The duration goes in as TimeSpan ticks of 100 ns, so one second is 10,000,000; a zero return
    /// code yields null, and any other code yields the library's step count.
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
    /// AxisCount 1 and StepCount 0 are fixed for this class; the user Scale rides in RotaryStep and
    /// MinLinearResolution_mm in ResolutionTolerance, and AdjustMotionResolution relies on this
    /// same slot mapping when it reads results back.
    /// </summary>
    internal CoreInterop.MotionResolution ToLibraryState()
        => new() {
            AxisCount = 1,
            StepCount = 0,
            LinearStep = this.LinearResolution_mm,
            Scale = this.RotaryResolution_rad,
            Offset = this.SpindleSpeed_radds,
            RotaryStep = this.Scale,
            ResolutionTolerance = this.MinLinearResolution_mm
        };

    #region XNamed メンバ

    public static string XName => StringTable.CachedString2144();

    #endregion XNamed メンバ

    public FeedPerCycleMachiningMotionResolution( XElement src ) {
        var a = src.Element( StringTable.CachedString2145() );
        if ( a is null ) {

        }
        else {
            InvokeUtil.SelfInvoke( a, this.ScaleSelfInvoke );
        }

        var b = src.Element( StringTable.CachedString2146() );
        if ( b is null )
            return;
        InvokeUtil.SelfInvoke( b, this.MinLinearResolutionSelfInvoke );
    }

    public FeedPerCycleMachiningMotionResolution() {
    }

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
    /// Writes only the two user settings; XElement formats the doubles in XML form, which the
    /// constructor parses back.
    /// </summary>
    public XElement ToXElement()
        => new( XName,
            new XElement( StringTable.CachedString2145(), this.Scale ),
            new XElement( StringTable.CachedString2146(), this.MinLinearResolution_mm )
        );

    #endregion IToXElement メンバ

    double scale = 1.0;

    double linearResolution_mm = 1.0;

    double rotaryResolution_rad = MathUtil.ToRad( 15.0 );

    double minLinearResolution_mm = 0;

    double spindleSpeed_radds;

    /// <summary>
    /// Assigns Scale from the element text and returns the parsed value to InvokeUtil.SelfInvoke.
    /// </summary>
    double ScaleSelfInvoke( XElement d ) {
        return this.Scale = XmlConvert.ToDouble( d.Value );
    }

    double MinLinearResolutionSelfInvoke( XElement d ) {
        return this.MinLinearResolution_mm = XmlConvert.ToDouble( d.Value );
    }
}
