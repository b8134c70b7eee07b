/*
 * Sets the runner config's rotation division to 72, saves it as XML, registers the type and loads
 * it back through XFactory, expecting 72 again.
 */
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Xunit;

namespace Hi.Tests;

public partial class SessionTests
{
    [Fact]
    public void RunnerConfigKeepsItsRotationDivisionThroughXml()
    {
        using var host = NewHost();
        var config = host.MachiningActRunner.Config!;
        config.RotationDivisionNum = 72;
        MachiningActRunnerConfig.Reg();
        var loaded = XFactory.Gen<MachiningActRunnerConfig>(config.MakeXmlSource(host.BaseDirectory, null, false), host.BaseDirectory, null);
        Assert.Equal(72, loaded.RotationDivisionNum);
    }
}
