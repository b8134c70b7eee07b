/*
 * Stands in a pipeline for the per-case FanucParameterTable. Once given a host, it adds an empty
 * table to the host's per-case list if none is there, and reads back the first one.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Fanuc;

/// <summary>
/// 代理案件级的 <see cref="FanucParameterTable"/>。
/// </summary>
public sealed class FanucParameterTableProxy : NcDependencyTableProxy<FanucParameterTable>
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default).Generators.TryAdd(XName, (d, _, _, _, _) => new FanucParameterTableProxy());

    public static string XName => nameof(FanucParameterTableProxy);

    protected override string ProxyXName => XName;

    protected override FanucParameterTable CreateTable() => new();
}
