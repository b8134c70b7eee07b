/*
 * Fills a Fanuc parameter table with a rotary axis, a stroke limit, a spindle direction code and
 * an M-code effect. It then writes the table to XML, reads it back through XFactory, and checks
 * that each value set survived.
 */
using DrameLio;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Xunit;

namespace Hi.Tests;

public class NcDependencyTests
{
    [Fact]
    public void ParameterTableRoundTripsThroughTheSharedXml()
    {
        var table = new FanucParameterTable();
        table.ConfigureRotaryAxis("C", 10, 20000);
        table.SetPositiveLimit("X", 500);
        table.ConfigureSpindleDirectionCode("M3", SpindleDirection.CW);
        table.DeclareMCode("M6", new MCodeEffects { IsToolChange = true });
        // Registration comes before XFactory.Gen reads the XML back into a new table.
        FanucParameterTable.Reg();

        var back = XFactory.Gen<FanucParameterTable>(table.MakeXmlSource(null, null, false), null, null);

        Assert.True(back.IsRotaryAxis("C"));
        Assert.Equal(10, back.GetHomePosition("C"));
        Assert.Equal(20000, back.GetRotaryAxisRapidRate_degdmin("C"));
        Assert.Equal(500, back.GetPositiveLimit("X"));
        // M3 was configured with SpindleDirection.CW and is expected back as
        // SpindleDirection.Clockwise.
        Assert.True(back.TryResolveDirection("M3", out var direction) && direction == SpindleDirection.Clockwise);
        Assert.True(back.TryGetMCodeEffects("M6", out var effects) && effects.IsToolChange);
    }
}
