/*
 * Registers a factory generator for the proxy of the case-level Siemens machine data table. TryAdd
 * keeps an earlier generator with the same name, and each call of the generator builds a new proxy
 * whose CreateTable returns an empty table.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// 代理案件级的 <see cref="SiemensMachineDataTable"/>。
/// </summary>
public sealed class SiemensMachineDataTableProxy : NcDependencyTableProxy<SiemensMachineDataTable>
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default).Generators.TryAdd(XName, (d, _, _, _, _) => new SiemensMachineDataTableProxy());

    public static string XName => nameof(SiemensMachineDataTableProxy);

    protected override string ProxyXName => XName;

    protected override SiemensMachineDataTable CreateTable() => new();
}
