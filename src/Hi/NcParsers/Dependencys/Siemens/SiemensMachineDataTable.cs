/*
 * Siemens machine data: the axis parameters of ControllerParameterTableBase under MD numbers
 * (30300 rotary axis, 34100 reference position, 32000 rapid rate, 36110/36100 software limits)
 * and MD 30600, the fixed point positions G75 returns to.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// Siemens 机床数据表。
/// </summary>
public class SiemensMachineDataTable : ControllerParameterTableBase
{
    public const int FixPointPositionParamId = 30600;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new SiemensMachineDataTable(d));

    public static string XName => nameof(SiemensMachineDataTable);

    protected override int AxisTypeParamId => 30300;
    protected override int ReferencePositionParamId => 34100;
    protected override int? RapidRateParamId => 32000;
    protected override int? StrokeLimitPosParamId => 36110;
    protected override int? StrokeLimitNegParamId => 36100;
    protected override string IdAttributeName => "MD";

    /// <summary>轴的固定点位置；未登记时为 null。</summary>
    public double? GetFixPointPosition(string axisName)
        => AxisParams.TryGetValue(FixPointPositionParamId, out var d) && d.TryGetValue(axisName, out var v) ? v : null;

    public SiemensMachineDataTable() { }

    public SiemensMachineDataTable(XElement src) => ReadXml(src);

    public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => WriteXml(XName);
}
