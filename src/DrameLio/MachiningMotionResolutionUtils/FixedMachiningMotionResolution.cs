/*
 * Holds fixed linear and rotary step sizes that a user sets directly through properties,
 * constructor arguments or XML, with no tie to feed or spindle speed. The step count and the
 * rotary axis resolution come from the library through ToLibraryState, which passes zero for the
 * spindle and tooth slots. The rotary step is kept in radians but is exposed and saved in degrees.
 * RotaryResolution_deg is therefore the form that XML reads and writes.
 */
using App.Localization;
using App.Motion;

using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Hi.Geom;

namespace DrameLio.MachiningMotionResolutionUtils;

public class FixedMachiningMotionResolution :
    IMachiningMotionResolution {

    /// <summary>
    /// Both names build the instance from the source element, so saved step sizes are restored on
    /// load; TryAdd keeps any earlier registration.
    /// </summary>
    public static void Reg( Common.XmlUtils.XFactory? factory = null ) {
        factory ??= Common.XmlUtils.XFactory.Default;

        factory.Generators.TryAdd( XName, ( src, _, _, _, _ )
            => new FixedMachiningMotionResolution( src ) );

        factory.Generators.TryAdd( StringTable.CachedString2149(), ( src, _, _, _, _ )
            => new FixedMachiningMotionResolution( src ) );
    }

    public double LinearResolution_mm {
        get => this.linearResolution_mm;
        set => this.linearResolution_mm = value;
    }

    public double RotaryResolution_rad {
        get => this.rotaryResolution_rad;
        set => this.rotaryResolution_rad = value;
    }

    public double RotaryResolution_deg {
        get => MathUtil.ToDeg( this.RotaryResolution_rad );
        set => this.RotaryResolution_rad = MathUtil.ToRad( value );
    }

    public double RotaryAxisResolution_rad
        => CoreInterop.MotionResolutionRotaryAxisResolutionRad( this.ToLibraryState() );

    /// <summary>
    /// Ticks and travel go to the library; a zero return code gives null.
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
    /// AxisCount 0, StepCount 0 and Offset 0 are fixed here; the two user values fill LinearStep
    /// and Scale.
    /// </summary>
    internal CoreInterop.MotionResolution ToLibraryState()
        => new() {
            AxisCount = 0,
            StepCount = 0,
            LinearStep = this.LinearResolution_mm,
            Scale = this.RotaryResolution_rad,
            Offset = 0.0,
            RotaryStep = 1.0,
            ResolutionTolerance = 0.0
        };

    #region XNamed メンバ

    public static string XName => StringTable.CachedString2150();

    #endregion XNamed メンバ

    double linearResolution_mm = 1.0;

    /// <summary>
    /// Defaults to 15 degrees, about 0.2618 rad.
    /// </summary>
    double rotaryResolution_rad = MathUtil.ToRad( 15.0 );

    /// <summary>
    /// Either element may be absent and then keeps its default; the rotary value is read as
    /// degrees, so a saved 30 stores about 0.5236 rad.
    /// </summary>
    public FixedMachiningMotionResolution( XElement src ) {
        if ( src.Element( StringTable.CachedString2151() ) is not null )
            this.LinearResolution_mm = XmlConvert.ToDouble( src.Element( StringTable.CachedString2151() )!.Value );

        if ( src.Element( StringTable.CachedString2152() ) is not null )
            this.RotaryResolution_deg = XmlConvert.ToDouble( src.Element( StringTable.CachedString2152() )!.Value );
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
    /// The rotary step is written in degrees, converted from the stored radians, which matches what
    /// the constructor reads.
    /// </summary>
    public XElement ToXElement()
        => new( XName,
            new XElement( StringTable.CachedString2151(), this.LinearResolution_mm ),
            new XElement( StringTable.CachedString2152(), this.RotaryResolution_deg )
        );

    #endregion IToXElement メンバ

    public FixedMachiningMotionResolution() {
    }

    /// <summary>
    /// Takes the rotary step in degrees: (0.1, 5) gives a 0.1 mm linear step and about 0.0873 rad.
    /// </summary>
    public FixedMachiningMotionResolution(
        double linearResolution_mm,
        double rotaryResolution_deg ) {
        this.LinearResolution_mm = linearResolution_mm;
        this.RotaryResolution_deg = rotaryResolution_deg;
    }
}
