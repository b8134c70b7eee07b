/*
 * Registers a factory generator for the proxy of the case-level Syntec parameter table. TryAdd
 * leaves an existing generator for this name in place, and the generator ignores its XML argument.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Syntec;

/// <summary>
/// 代理案件级的 <see cref="SyntecParameterTable"/>。
/// </summary>
public sealed class SyntecParameterTableProxy : NcDependencyTableProxy<SyntecParameterTable>
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default).Generators.TryAdd(XName, (d, _, _, _, _) => new SyntecParameterTableProxy());

    public static string XName => nameof(SyntecParameterTableProxy);

    protected override string ProxyXName => XName;

    protected override SyntecParameterTable CreateTable() => new();
}
