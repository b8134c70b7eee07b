/*
 * Stands in a pipeline for the per-case HeidenhainParameterTable. The base class adds a table from
 * CreateTable to the host's per-case list only when that list holds no table of this type yet.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Heidenhain;

/// <summary>
/// 代理案件级的 <see cref="HeidenhainParameterTable"/>。
/// </summary>
public sealed class HeidenhainParameterTableProxy : NcDependencyTableProxy<HeidenhainParameterTable>
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default).Generators.TryAdd(XName, (d, _, _, _, _) => new HeidenhainParameterTableProxy());

    public static string XName => nameof(HeidenhainParameterTableProxy);

    protected override string ProxyXName => XName;

    protected override HeidenhainParameterTable CreateTable() => new();
}
