/*
 * Heidenhain machine parameter table: the axis parameters of ControllerParameterTableBase under
 * MP numbers (10 axis type, 960 reference position, 1010 rapid rate, 920/910 traverse limits) and
 * system parameter 7530, the tool axis (0 Z, 1 Y, 2 X).
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Heidenhain;

/// <summary>
/// Heidenhain 机床参数表。
/// </summary>
public class HeidenhainParameterTable : ControllerParameterTableBase
{
    public const int ToolAxisParamId = 7530;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new HeidenhainParameterTable(d));

    public static string XName => nameof(HeidenhainParameterTable);

    protected override int AxisTypeParamId => 10;
    protected override int ReferencePositionParamId => 960;
    protected override int? RapidRateParamId => 1010;
    protected override int? StrokeLimitPosParamId => 920;
    protected override int? StrokeLimitNegParamId => 910;
    protected override string IdAttributeName => "MP";

    /// <summary>工具轴方向：0 = Z（缺省），1 = Y，2 = X。</summary>
    public int ToolAxisDirection
    {
        get => SystemParams.TryGetValue(ToolAxisParamId, out var v) ? (int)v : 0;
        set => SystemParams[ToolAxisParamId] = value;
    }

    public HeidenhainParameterTable() { }

    public HeidenhainParameterTable(XElement src) => ReadXml(src);

    public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => WriteXml(XName);
}
