/*
 * Checks two save and materialise paths: a set-up reloaded from XML without its table-to-component
 * element must save identically twice in a row, and materialising must carry a freeform remover's
 * spinning flag, mount flag and name onto the equipment's tool.
 */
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
    public void SetUpWithoutTableToCompSavesAgain()
    {
        SetupEquipment.Reg();
        var xml = XElement.Parse(BuildSetup(true).MakeXmlSource(null, null, false).ToString());
        // The element is dropped, so the comparison is between the first and second save of the
        // loaded set-up, not against the XML built here.
        xml.Element(StringTable.TableToCompName())!.Remove();
        var loaded = XFactory.Gen<SetupEquipment>(xml, null, null);
        var again = XFactory.Gen<SetupEquipment>(loaded.MakeXmlSource(null, null, false), null, null);
        Assert.Equal(Text(loaded.MakeXmlSource(null, null, false)), Text(again.MakeXmlSource(null, null, false)));
    }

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
