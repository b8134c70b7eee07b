/*
 * Tests that played NC lines produce steps with the expected colours and diagnostics. Each test
 * builds a host with NewHost and plays named lines with PlayLines, where each line carries its act
 * sequence from Move or SpeedMove. It then reads either the strip poses or the step diagnostic
 * messages.
 */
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
    /// <summary>
    /// Puts the spindle speed act before the acts of Move(x, 50), so the motion step that follows
    /// carries that speed.
    /// </summary>
    static IAct[] SpeedMove(double spindle_rpm, double x) => [new ActSpindleSpeed { SpindleSpeed_rpm = spindle_rpm }, .. Move(x, 50)];

    [Fact]
    public void StepsAreColouredByTheHostsSpindleSpeedGuide()
    {
        using var host = NewHost();
        var rule = new RangeColorRule(0, 12000);
        // The guide reads the spindle speed from each step's machine motion step and maps it
        // through the 0–12000 rule; selecting the key makes this guide the active one.
        host.DictionaryColorGuide.KeyToColorGuide["Spindle"] = new FuncRangeColorGuide(s => ((MachiningStep)s).MachineMotionStep.SpindleSpeed_rpm, rule);
        host.DictionaryColorGuide.SelectedKey = "Spindle";
        PlayLines(host, "colour.nc", ("S12000", SpeedMove(12000, 10)), ("S4800", SpeedMove(4800, 20)), ("S0", SpeedMove(0, 30)));
        // The strip should have one pose per played line, in play order, coloured for 12000, 4800
        // and 0.
        Assert.Equal([rule.GetRgb(12000), rule.GetRgb(4800), rule.GetRgb(0)], host.ClStrip.StripPosesThreadSafeSelect(p => p.Rgb));
    }

    [Fact]
    public void PlungeMrrGivesTheRemovedVolumeAndARapidPlungeIsReported()
    {
        using var host = NewHost();
        ((MillingCutter)host.MachiningToolHouse[1].Cutter).ShaperProfile = new AptProfile { Apt = new GeneralApt(8, 0, 4, 0, 0, 0, 20) };
        // A 2 mm plunge removes about 100 mm³, so a limit of 50 is exceeded by the rapid plunge.
        host.MachiningActRunner.Config.RapidCutVolumeThreshold_mm3 = 50;
        host.WorkpieceService.BuildMeshedGeom(1);
        // the tip at the block's top, 2 mm down in 1 s, up; the same at X20 in rapid, then a feed move
        var steps = PlayLines(host, "plunge.nc", ("G01 Z0.", Move(0, 30)), ("G01 Z-2.", Move(0, 28)), ("G01 Z5.", Move(0, 35)), ("G00 X20.", [new ActRapid(100), .. Move(20, 30)]),
            ("G00 Z-2.", Move(20, 28)), ("G01 Z5.", [new ActFeedrate(10), .. Move(20, 35)]));
        // Removed volume is MRR times step duration, and π·4²·2 ≈ 100.5 mm³. Step 1 is the Z-2
        // line, and the tolerance is 5 mm³.
        Assert.Equal(Math.PI * 4 * 4 * 2, steps[1].Mrr_mm3ds * steps[1].StepDuration.TotalSeconds, 5.0);
        // Index 4 is the G00 Z-2 line, counting from 0 in play order.
        Assert.Contains(host.StepDiagnosticProgress.Messages.GetIndexBasedEnumerable(), d => d.StepIndex == 4 && d.GetId() == Hi.MachiningProcs.RapidCutMonitor.MessageId);
    }

    [Fact]
    public void CuttingWithTheSpindleStoppedIsWarned()
    {
        using var host = NewHost();
        host.WorkpieceService.BuildMeshedGeom(1);
        PlayLines(host, "m05.nc", ("G01 Z5.", Move(0, 35)), ("M05", [new ActSpindleDirection(SpindleDirection.Stopped)]), ("G01 Z-2.", Move(0, 28)));
        // The spindle validation message is expected on step index 1.
        Assert.Contains(host.StepDiagnosticProgress.Messages.GetIndexBasedEnumerable(), d => d.StepIndex == 1 && d.GetId() == StringTable.Machining_SpindleValidation());
    }
}
