/*
 * Syntec parameter table: the axis parameters of ControllerParameterTableBase under the Syntec
 * Pr numbers used here (21 axis type, 2801 reference position, 581 rapid rate, 2401/2421 stroke
 * limits) and Pr 4001, the retraction of the high-speed peck drilling cycle.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Syntec;

/// <summary>
/// Syntec 参数表。
/// </summary>
public class SyntecParameterTable : ControllerParameterTableBase, ICannedCycleConfig
{
    public const int PeckRetractionParamId = 4001;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new SyntecParameterTable(d));

    public static string XName => nameof(SyntecParameterTable);

    protected override int AxisTypeParamId => 21;
    protected override int ReferencePositionParamId => 2801;
    protected override int? RapidRateParamId => 581;
    protected override int? StrokeLimitPosParamId => 2401;
    protected override int? StrokeLimitNegParamId => 2421;
    protected override string IdAttributeName => "Pr";

    public double PeckRetractionDistance_mm
        => SystemParams.TryGetValue(PeckRetractionParamId, out var v) ? v : Generic.FallbackConfig.DefaultPeckRetractionDistance_mm;

    public SyntecParameterTable() { }

    public SyntecParameterTable(XElement src) => ReadXml(src);

    public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => WriteXml(XName);
}
