/*
 * Checks that a feed-per-tooth limit written to XML comes back through XFactory with the same
 * values, both inline and through a file that the XML refers to.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.NcOpt;
using Xunit;

namespace Hi.Tests;

public class CommonXmlTests
{
    [Fact]
    public void LimitRoundTripsThroughTheFactory()
    {
        // Reg registers the generator in the default factory; both tests call it, so neither
        // depends on the order in which the tests run.
        FixedFeedPerToothOptLimit.Reg();
        var src = new FixedFeedPerToothOptLimit { MinFeedPerTooth_mm = 0.02, MaxFeedPerTooth_mm = 0.15 };
        var xml = new XElement("Limit", src.MakeXmlSource(null, null, false));

        // The XML is turned into text and parsed again, so the values must survive the text form;
        // GenByChild builds the object from the child of the Limit element.
        var back = XFactory.GenByChild<FixedFeedPerToothOptLimit>(XElement.Parse(xml.ToString()), null, null);

        Assert.Equal(0.02, back.MinFeedPerTooth_mm);
        Assert.Equal(0.15, back.MaxFeedPerTooth_mm);
    }

    [Fact]
    public void LimitInAReferencedFileRoundTrips()
    {
        FixedFeedPerToothOptLimit.Reg();
        var dir = Directory.CreateTempSubdirectory().FullName;
        var src = new FixedFeedPerToothOptLimit { MinFeedPerTooth_mm = 0.03, MaxFeedPerTooth_mm = 0.2 };
        // The source is written to limits/a.xml under dir, and the element only refers to that
        // file.
        var xml = new XElement("Limit", XmlUtil.MakeXmlSourceToFileRef(src, dir, "limits/a.xml", false));

        // relFile returns the relative path as it is written in the reference.
        var back = XFactory.GenByChild<FixedFeedPerToothOptLimit>(xml, dir, out var relFile, null);

        Assert.True(File.Exists(Path.Combine(dir, "limits", "a.xml")));
        Assert.Equal("limits/a.xml", relFile);
        Assert.Equal(0.03, back.MinFeedPerTooth_mm);
        Assert.Equal(0.2, back.MaxFeedPerTooth_mm);
        Directory.Delete(dir, true);
    }
}
