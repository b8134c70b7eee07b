/*
 * Stands in a pipeline for the per-case HeidenhainQParameterTable. It writes only its element
 * name, so the Q values themselves are stored in the per-case table the base class adds.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Heidenhain;

/// <summary>
/// 代理案件级的 <see cref="HeidenhainQParameterTable"/>。
/// </summary>
public sealed class HeidenhainQParameterTableProxy : NcDependencyTableProxy<HeidenhainQParameterTable>
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default).Generators.TryAdd(XName, (d, _, _, _, _) => new HeidenhainQParameterTableProxy());

    public static string XName => nameof(HeidenhainQParameterTableProxy);

    protected override string ProxyXName => XName;

    protected override HeidenhainQParameterTable CreateTable() => new();
}
