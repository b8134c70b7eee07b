/*
 * Pairs a bound selector with a cached step range over a cutter-location strip and round-trips
 * both through XML. Reg registers the XML generator, the XElement constructor reads the pair and
 * an optional range, and MakeXmlSource writes them back. The range is filled either eagerly by
 * BuildStepSection or lazily by CallStepSection, both through BoundSelectorUtil.GetStepRange.
 * FeatureSegmentOptions carries default settings for segmentation.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.CutterLocations.ClStrips;

namespace DrameLio.StepSelectionUtils;

public class BoundSelectorStepSectionBundle : IMakeXmlSource
{
    #region XML
    /// <summary>
    /// Uses XFactory.Default when no factory is given and registers BoundSelectorPair's generator
    /// before this type's; TryAdd leaves an existing XName entry unchanged.
    /// </summary>
    public static void Reg( XFactory? factory = null )
    {
        if( factory is null ) {
            factory = XFactory.Default;
        }
        BoundSelectorPair.Reg( factory );
        factory.Generators.TryAdd( XName, ( s, b, _, p, m ) => new BoundSelectorStepSectionBundle( s, b, p ) );
    }
    public static string XName
    {
        get => XmlNos.Xn + nameof( BoundSelectorStepSectionBundle );
    }
    public BoundSelectorStepSectionBundle( XElement src, string baseDirectory, IProgress<IMessage>? progress )
    {
        // The BoundSelectorPair child is expected, while a missing StepSection child leaves the
        // cached range null so it is computed later.
        BoundSelectorPair = new( src.Element( BoundSelectorPair.XName )!, baseDirectory, progress );
        XElement? stepSectionXE = src.Element( XmlNos.Xn + "StepSection" );
        if( stepSectionXE is not null ) {
            // XmlConvert.ToInt32 throws FormatException when the Min or Max text is not an
            // integer.
            SetStepSection( new(
                XmlConvert.ToInt32( stepSectionXE.Element( XmlNos.Xn + nameof( Range<int>.Min ) )!.Value ),
                XmlConvert.ToInt32( stepSectionXE.Element( XmlNos.Xn + nameof( Range<int>.Max ) )!.Value ) ) );
        }
    }

    public XElement MakeXmlSource( string baseDirectory, string? relFile, bool exhibitionOnly )
    {
        // A null range becomes null content, which XElement skips, so StepSection is omitted and
        // reading it back restores null.
        return new( XName,
            BoundSelectorPair?.MakeXmlSource( baseDirectory, null, exhibitionOnly ),
            GetStepSection() is null ? null : new XElement( XmlNos.Xn + "StepSection",
                new XElement( XmlNos.Xn + nameof( Range<int>.Min ), GetStepSection()!.Min ),
                new XElement( XmlNos.Xn + nameof( Range<int>.Max ), GetStepSection()!.Max ) ) );
    }
    #endregion XML
    public BoundSelectorPair? BoundSelectorPair { get; set; }
    /// <summary>
    /// Cached step range; null means it has not been computed or loaded yet.
    /// </summary>
    private Range<int>? _stepSection;
    internal Range<int>? GetStepSection()
    {
        return _stepSection;
    }
    internal void SetStepSection( Range<int>? stepSection )
    {
        _stepSection = stepSection;
    }
    #region StepSection
    public BoundSelectorStepSectionBundle( BoundSelectorPair boundSelectorPair, Range<int> stepSection )
    {
        BoundSelectorPair = boundSelectorPair;
        SetStepSection( stepSection );
    }

    public Range<int> BuildStepSection( ClStrip clStrip )
    {
        // Always recomputes from the given strip and overwrites any cached range.
        Range<int> stepSection = BoundSelectorUtil.GetStepRange( clStrip, BoundSelectorPair! )!;
        SetStepSection( stepSection );
        return stepSection;
    }
    /// <summary>
    /// <see cref="GetStepSection"/> が空の場合は、GetStepRangeにより取得したStepSectionを返し、StepSectionにセットする
    /// </summary>
    public Range<int> CallStepSection( ClStrip clStrip )
    {
        // Computes only while the cache is null, so later calls return the cached range even for a
        // different strip.
        if( GetStepSection() is null ) {
            SetStepSection( BoundSelectorUtil.GetStepRange( clStrip, BoundSelectorPair! ) );
        }
        return GetStepSection()!;
    }
    #endregion StepSection
}

public sealed record class FeatureSegmentOptions
{
    public static FeatureSegmentOptions Default { get; } = new();

    public double GapLength_mm { get; init; } = 5;

    /// <summary>
    /// ToolChange and RotaryIndexing are in both flag sets; WorkOffsetChange is only a gap mark and
    /// SequenceNumber only a feature mark.
    /// </summary>
    public FeatureMark GapMarks { get; init; }
      = FeatureMark.ToolChange | FeatureMark.RotaryIndexing | FeatureMark.WorkOffsetChange;

    public FeatureMark FeatureMarks { get; init; }
      = FeatureMark.ToolChange | FeatureMark.RotaryIndexing | FeatureMark.SequenceNumber;

    public double RotaryIndexingTolerance_deg { get; init; } = 5;
}
