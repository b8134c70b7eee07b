/*
 * Registers, under its element name, a proxy that gives a host's per-case dependency list a
 * SiemensToolOffsetTable when it has none, then hands out the first one found. GetNcDependency
 * returns null until InitNcDependencyHost has stored a host with a list. MakeXmlSource writes an
 * empty element, so the table's edges and names are never saved through this proxy.
 */
using System.Linq;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// Siemens 工具補正テーブルの代理注入クラス。
/// ホストの案件ごとの依存リストに <see cref="SiemensToolOffsetTable"/> を確保し、
/// それを <see cref="INcDependency"/> として返す。
/// </summary>
public sealed class SiemensToolOffsetTableProxy : INcDependencyProxy, INcDependency, IMakeXmlSource
{
    private INcDependencyListHost? _host;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, b, re, pr, p) => new SiemensToolOffsetTableProxy());
    }

    public static string XName => StringTable.GetString4232();

    public void InitNcDependencyHost(INcDependencyListHost host)
    {
        _host = host;
        var list = host?.PerCaseNcDependencyList;
        if (list is null) return;
        // Checking before adding keeps an existing table, so offsets loaded earlier are not
        // replaced by an empty one.
        if (!list.OfType<SiemensToolOffsetTable>().Any())
            list.Add(new SiemensToolOffsetTable());
    }

    public INcDependency? GetNcDependency() =>
        _host?.PerCaseNcDependencyList?.OfType<SiemensToolOffsetTable>().FirstOrDefault();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) =>
        new(XName);
}
