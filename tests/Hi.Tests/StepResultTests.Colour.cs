using App.Localization;
using DrameLio;
using DrameLio.Acts;
using Hi.Coloring;
using Hi.MachiningSteps;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Xunit;
using static Hi.Tests.MappingTests;

namespace Hi.Tests;

public partial class StepResultTests
{
    static IAct[] SpeedMove(double spindle_rpm, double x) => [new ActSpindleSpeed { SpindleSpeed_rpm = spindle_rpm }, .. Move(x, 50)];

    [Fact]
    public void StepsAreColouredByTheHostsSpindleSpeedGuide()
    {
        using var host = NewHost();
        var rule = new RangeColorRule(0, 12000);
        host.DictionaryColorGuide.KeyToColorGuide["Spindle"] = new FuncRangeColorGuide(s => ((MachiningStep)s).MachineMotionStep.SpindleSpeed_rpm, rule);
        host.DictionaryColorGuide.SelectedKey = "Spindle";
        PlayLines(host, "colour.nc", ("S12000", SpeedMove(12000, 10)), ("S4800", SpeedMove(4800, 20)), ("S0", SpeedMove(0, 30)));
        Assert.Equal([rule.GetRgb(12000), rule.GetRgb(4800), rule.GetRgb(0)], host.ClStrip.StripPosesThreadSafeSelect(p => p.Rgb));
    }
}
