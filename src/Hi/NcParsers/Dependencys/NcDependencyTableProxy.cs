/*
 * Common body of the proxies that stand in a pipeline for a per-case table: once given a host, it
 * makes sure the host's per-case list holds a table of its type and later hands out the first one.
 * Until a host is set GetNcDependency returns null. Only the element name is written to XML.
 */
using System.Linq;
using System.Xml.Linq;

namespace Hi.NcParsers.Dependencys;

/// <summary>
/// 代理管线中的案件级表格 <typeparamref name="TTable"/>。
/// </summary>
public abstract class NcDependencyTableProxy<TTable> : INcDependencyProxy where TTable : class, INcDependency
{
    private INcDependencyListHost _host;

    protected abstract string ProxyXName { get; }

    /// <summary>案件列表中尚无表格时新建的表格。</summary>
    protected abstract TTable CreateTable();

    public void InitNcDependencyHost(INcDependencyListHost host)
    {
        _host = host;
        var list = host?.PerCaseNcDependencyList;
        if (list != null && !list.OfType<TTable>().Any())
            list.Add(CreateTable());
    }

    public INcDependency GetNcDependency() => _host?.PerCaseNcDependencyList?.OfType<TTable>().FirstOrDefault();

    public virtual XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(ProxyXName);
}
