/*
 * Registers, under its element name, a proxy that, once given a host, makes sure the host's
 * per-case dependency list holds a SiemensRParameterTable, and later returns the first such table
 * from that list. InitNcDependencyHost must run first, because until then GetNcDependency returns
 * null. MakeXmlSource writes only an empty element, so no table values are saved through the
 * proxy.
 */
using System.Linq;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// Siemens R-parameter table の代理注入クラス。
/// ホストの案件ごとの依存リストに <see cref="SiemensRParameterTable"/> を確保し、
/// それを <see cref="INcDependency"/> として返す。
/// </summary>
public sealed class SiemensRParameterTableProxy : INcDependencyProxy, INcDependency, IMakeXmlSource
{
    private INcDependencyListHost? _host;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, b, re, pr, p) => new SiemensRParameterTableProxy());
    }

    public static string XName => StringTable.GetString4231();

    public void InitNcDependencyHost(INcDependencyListHost host)
    {
        _host = host;
        var list = host?.PerCaseNcDependencyList;
        if (list is null) return;
        // A table is added only when none exists yet, so every proxy on the same host reaches the
        // same table and its values.
        if (!list.OfType<SiemensRParameterTable>().Any())
            list.Add(new SiemensRParameterTable());
    }

    public INcDependency? GetNcDependency() =>
        _host?.PerCaseNcDependencyList?.OfType<SiemensRParameterTable>().FirstOrDefault();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) =>
        new(XName);
}
