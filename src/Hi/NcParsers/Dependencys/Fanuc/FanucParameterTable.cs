/*
 * Fanuc parameter table: the axis parameters of ControllerParameterTableBase under their Fanuc
 * numbers (1006 axis type, 1240 reference position, 1420 rapid rate, 1320/1321 stroke limits) and
 * system parameter 5114, the retraction of the high-speed peck drilling cycle.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Fanuc;

/// <summary>
/// Fanuc 参数表。
/// </summary>
public class FanucParameterTable : ControllerParameterTableBase, ICannedCycleConfig
{
    public const int PeckRetractionParamId = 5114;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new FanucParameterTable(d));

    public static string XName => nameof(FanucParameterTable);

    protected override int AxisTypeParamId => 1006;
    protected override int ReferencePositionParamId => 1240;
    protected override int? RapidRateParamId => 1420;
    protected override int? StrokeLimitPosParamId => 1320;
    protected override int? StrokeLimitNegParamId => 1321;
    protected override string IdAttributeName => "No";

    /// <summary>参数 5114 未登记时为 <see cref="Generic.FallbackConfig.DefaultPeckRetractionDistance_mm"/>。</summary>
    public double PeckRetractionDistance_mm
        => SystemParams.TryGetValue(PeckRetractionParamId, out var v) ? v : Generic.FallbackConfig.DefaultPeckRetractionDistance_mm;

    public FanucParameterTable() { }

    public FanucParameterTable(XElement src) => ReadXml(src);

    public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => WriteXml(XName);
}
