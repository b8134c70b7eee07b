/*
 * Checks the NC files written back from a played Fanuc program. A two-tool program must end with
 * no spindle start after its last M05 and must keep the second tool's start as S8000. M04. The
 * default template must write Output/part.nc.
 */
using Xunit;

namespace Hi.Tests;

public partial class WritebackTests
{
    [Fact]
    public void WrittenProgramEndsWithTheSpindleStopped()
    {
        using var host = PlayFanuc(program: [$"{T}1 {M("06")}", $"{S}4500 {M("03")}", $"{G("00")} {X}-60. {Y}0. {Z}5.", $"{G("01")} {Z}-1. {F}300.",
            $"{T}2 {M("06")}", $"{S}8000 {M("04")}", $"{G("01")} {X}-40. {F}500.", M("05"), M("09"), M("30")]);
        var file = Assert.Single(host.MachiningSession.ConvertClToNcFiles(host.BaseDirectory, "out/[NcName].nc", null, null));
        var lines = File.ReadAllLines(Path.Combine(host.BaseDirectory, file));
        // The lines from the last M05 to the end of the file.
        var afterStop = lines[Array.FindLastIndex(lines, l => l.Contains("M05"))..];
        Assert.DoesNotContain(afterStop, l => l.Contains("M03") || l.Contains("M04"));
        Assert.Contains(lines, l => l.Contains(S + "8000. M04"));
    }

    [Fact]
    public void DefaultTemplateWritesTheFileUnderTheProgramName()
    {
        using var host = PlayFanuc();
        Assert.Equal(["Output/part.nc"], host.MachiningSession.ConvertClToNcFiles(host.BaseDirectory));
        Assert.True(File.Exists(Path.Combine(host.BaseDirectory, "Output", "part.nc")));
    }
}
