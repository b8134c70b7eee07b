/*
 * Registers a factory generator for the proxy of the case-level Siemens frame table. TryAdd keeps
 * any generator already stored under this name, and the generator ignores the XML and builds a
 * fresh proxy.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// 代理案件级的 <see cref="SiemensFrameTable"/>。
/// </summary>
public sealed class SiemensFrameTableProxy : NcDependencyTableProxy<SiemensFrameTable>
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default).Generators.TryAdd(XName, (d, _, _, _, _) => new SiemensFrameTableProxy());

    public static string XName => nameof(SiemensFrameTableProxy);

    protected override string ProxyXName => XName;

    protected override SiemensFrameTable CreateTable() => new();
}
