/*
 * Registers a factory generator for the proxy of the case-level tool offset table. TryAdd keeps
 * any earlier generator with this name, and the generator returns a new proxy with an empty table.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys;

/// <summary>
/// 代理案件级的 <see cref="ToolOffsetTable"/>。
/// </summary>
public sealed class ToolOffsetTableProxy : NcDependencyTableProxy<ToolOffsetTable>
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default).Generators.TryAdd(XName, (d, _, _, _, _) => new ToolOffsetTableProxy());

    public static string XName => nameof(ToolOffsetTableProxy);

    protected override string ProxyXName => XName;

    protected override ToolOffsetTable CreateTable() => new();
}
