using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.Milling.MillingTools;
using NormeTo;
using NormeTo.MachiningEquipmentUtils;
using Xunit;

namespace Hi.Tests;

public partial class EquipmentTests
{
    [Fact]
    public void MaterialisedToolKeepsTheSpinningRemover()
    {
        var setup = BuildSetup(true);
        ((MillingTool)setup.MachiningTool).Cutter = new FreeformRemover { Name = "R", IsSpinningCutter = true, KeepHolderMountOnTop = false };
        var cutter = (FreeformRemover)Materialise(setup).MachiningTool.Cutter;
        Assert.True(cutter.IsSpinningCutter);
        Assert.False(cutter.KeepHolderMountOnTop);
        Assert.Equal("R", cutter.Name);
    }
}
