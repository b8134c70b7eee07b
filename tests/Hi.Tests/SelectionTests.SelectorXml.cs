/*
 * Checks that a BoundSelectorHost saved before its step section is computed writes the same XML
 * after loading. The loaded host then computes the section from the strip that PlayCut played.
 */
using System.Xml.Linq;
using DrameLio.StepSelectionUtils;
using Hi.Common.XmlUtils;
using Xunit;
using static Hi.Tests.MappingTests;

namespace Hi.Tests;

public partial class SelectionTests
{
    [Fact]
    public void SelectorsSavedBeforeTheirSectionIsComputedRoundTripThroughXml()
    {
        using var host = NewHost();
        PlayCut(host);
        // Both Reg calls are needed before XFactory.Gen can build the host and its section bundle
        // from XML.
        BoundSelectorHost.Reg();
        BoundSelectorStepSectionBundle.Reg();
        var selectors = new BoundSelectorHost();
        selectors.Begin("cut", Bound(AnchorMode.FirstTouch, 0, 0));
        selectors.End("cut", Bound(AnchorMode.LastTouch, 0, 5));
        // no section computed yet: it is left out of the XML and computed after loading
        var xml = selectors.MakeXmlSource(host.BaseDirectory, null, false);
        var loaded = XFactory.Gen<BoundSelectorHost>(new XElement(xml), host.BaseDirectory, null);
        Assert.Equal(xml.ToString(), loaded.MakeXmlSource(host.BaseDirectory, null, false).ToString());
        var section = loaded.GetStepSection("cut", host.ClStrip);
        // FirstTouch to LastTouch picks steps 1 to 3, the steps in PlayCut that cut into the
        // block.
        Assert.Equal((1, 3), (section.Min, section.Max));
    }
}
