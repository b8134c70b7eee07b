using System.Xml.Linq;
using DrameLio.Acts;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.NcParsers;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void FanucFeedMoveAfterARapidWithoutFTakesTheModalFeedAgain()
    {
        var acts = Run(SoftNcRunner.FanucNcRunner, [IsoProgram[3], $"{G("01")} {Z("40.")} {F("300.")}", $"{G("00")} {Z("50.")}", $"{G("01")} {Z("-1.")}"]).Acts;
        var last = acts.OfType<ActMcXyzLinearContour>().Last();
        Assert.Equal(300, Assert.IsType<ActFeedrate>(acts[acts.IndexOf(last) - 1]).CommandedClFeedrate_mmdmin, 9);
    }

    [Fact]
    public void HeidenhainPresetLoadedFromItsFileKeepsTheArc()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        SoftNcRunner.Reg();
        var loaded = XFactory.Gen<SoftNcRunner>(XElement.Load(ControllerPresetWriter.WriteBrandPresetFile("Heidenhain", dir)), dir, new ShellProgress());
        string[] lines = [$"L {X("+10")} {Y("+0")} {Z("-1")} {F("300")}", $"{Constants.CSysDefinition} {X("+20")} {Y("+0")}", $"C {X("+30")} {Y("+0")} DR-"];
        var arc = Run(loaded, lines).Acts.OfType<ActMcXyzSpiralContour>().Single();
        Assert.Equal((new vec3d_t(30, 0, -1), new vec3d_t(20, 0, -1)), (arc.ProgramPosEnd, arc.ProgramPosCenterOnBeginPlane));
    }
}
