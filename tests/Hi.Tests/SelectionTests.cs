using System.Xml.Linq;
using DrameLio.StepSelectionUtils;
using Hi.Common;
using Hi.Common.FileLines;
using Hi.Common.XmlUtils;
using Xunit;
using static Hi.Tests.MappingTests;

namespace Hi.Tests;

/// <summary>Step selection over a strip played with source lines (see <see cref="MappingTests.PlayLines"/>).</summary>
public partial class SelectionTests
{
    /// <summary>
    /// Steps 0 to 5 on lines 1 to 6; steps 1 to 3 cut 2 mm into the block, step 4 retracts by 7 mm. Machine Z is the spindle
    /// mount's, 30 mm (the tool's exposed height) above the tip; the stock is built at 1 mm, finer than the licence's cap.
    /// </summary>
    internal static List<Hi.MachiningSteps.MachiningStep> PlayCut(PlayNc.PlayNcHost host)
    {
        host.WorkpieceService.BuildMeshedGeom(1);
        return PlayLines(host, "sel.nc", ("T1 M6", null), ("G01 Z5.", Move(0, 35)), ("G01 Z-2.", Move(0, 28)), ("G01 X10.", Move(10, 28)),
            ("G01 X20.", Move(20, 28)), ("G01 Z5.", Move(20, 35)), ("G01 X40.", Move(40, 35)));
    }

    static BoundSelector Bound(AnchorMode mode, int lineIndex, int stepIndex, IStepShift shift = null) => new(mode, shift, new FileLineIndex(0, lineIndex), stepIndex);

    [Fact]
    public void StepsBetweenLinesAndTouchesAreSelectedAndShifted()
    {
        using var host = NewHost();
        PlayCut(host);
        (int, int) Select(BoundSelector begin, BoundSelector end)
        {
            var range = host.ClStrip.GetStepRange(new BoundSelectorPair(begin, end));
            return (range.Min, range.Max);
        }
        // from the first step after line index 1 to the first step of line index 5
        Assert.Equal((1, 4), Select(Bound(AnchorMode.LineEnd, 1, 0), Bound(AnchorMode.LineBegin, 5, 5)));
        Assert.Equal((1, 3), Select(Bound(AnchorMode.FirstTouch, 0, 0), Bound(AnchorMode.LastTouch, 0, 5)));
        // step 3 ends at 4 s: step 5 is the first to end more than 1.5 s later; 7 mm of retract pass 5 mm at step 4
        Assert.Equal((1, 5), Select(Bound(AnchorMode.FirstTouch, 0, 0), Bound(AnchorMode.LastTouch, 0, 5, new TimeShift(TimeSpan.FromSeconds(1.5), false))));
        Assert.Equal((1, 4), Select(Bound(AnchorMode.FirstTouch, 0, 0), Bound(AnchorMode.LastTouch, 0, 5, new DistanceShift(5))));
    }

    [Theory]
    [InlineData("T2 M6")]
    [InlineData("NOO#(1,00010)")]
    public void FeatureSegmentEndsAtAToolChangeOrASequenceNumberCommentLine(string boundaryLine)
    {
        using var host = NewHost();
        host.MachiningToolHouse.CreateStickMillingTool();
        DrameLio.Acts.IAct[] boundaryActs = boundaryLine.StartsWith('T') ? [new DrameLio.Acts.ActToolingTeleport(2)] : null;
        PlayLines(host, "feature.nc", ("G01 X10.", Move(10, 50)), ("G01 X20.", Move(20, 50)), (boundaryLine, boundaryActs),
            ("G01 X30.", Move(30, 50)), ("G01 X40.", Move(40, 50)));
        Assert.True(host.ClStrip.TryGetFeatureSegment(3, FeatureSegmentBoundary.Feature, out var segment));
        Assert.Equal((2, 4), (segment.Begin, segment.End));
    }

    [Fact]
    public void SelectorsReachingPastTheProgramEndRoundTripThroughXml()
    {
        using var host = NewHost();
        PlayCut(host);
        BoundSelectorHost.Reg();
        BoundSelectorStepSectionBundle.Reg();
        TimeShift.Reg();
        var selectors = new BoundSelectorHost();
        selectors.Begin("cut", Bound(AnchorMode.LineEnd, 1, 0, new TimeShift(TimeSpan.FromSeconds(1.5), false)));
        selectors.End("cut", Bound(AnchorMode.LineBegin, 99, 5));
        var section = selectors.GetStepSection("cut", host.ClStrip);
        // step 1 ends at 2 s, step 3 at 4 s; line index 99 lies past the program, so the section runs to the strip's end
        Assert.Equal((3, 6), (section.Min, section.Max));

        var xml = selectors.MakeXmlSource(host.BaseDirectory, null, false);
        var loaded = XFactory.Gen<BoundSelectorHost>(new XElement(xml), host.BaseDirectory, null);
        Assert.Equal(xml.ToString(), loaded.MakeXmlSource(host.BaseDirectory, null, false).ToString());
        Assert.Equal(6, loaded.GetStepSection("cut", host.ClStrip).Max);
    }
}
