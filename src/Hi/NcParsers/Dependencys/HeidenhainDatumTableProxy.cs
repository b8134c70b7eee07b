/*
 * Makes sure a host's per-case dependency list holds a HeidenhainDatumTable and later hands that
 * table back. InitNcDependencyHost must run first, or GetNcDependency returns null. The XML form
 * is just an empty element named by XName.
 */
using Hi.Common.XmlUtils;

using System.Linq;
using System.Xml.Linq;

namespace Hi.NcParsers.Dependencys
{
    public sealed class HeidenhainDatumTableProxy
        : INcDependencyProxy
    {
        public static void Reg(XFactory factory = null)
        {
            factory = factory ?? XFactory.Default;
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainDatumTableProxy());
            // The adapter's name also builds this proxy; TryAdd keeps any generator already
            // registered under either name.
            factory.Generators.TryAdd(NcDependencyProxyToNcDependencyAdapter.XName, (d, e, f, g, h) => new HeidenhainDatumTableProxy());
        }

        public static string XName => "heidenhain.datumTable.proxy";

        private INcDependencyListHost? ncDependencyListHost;
        public void InitNcDependencyHost(INcDependencyListHost? host)
        {
            this.ncDependencyListHost = host;

            var list = host?.PerCaseNcDependencyList;

            // Adds a table only when none exists, so repeated initialization never duplicates it;
            // a null host or list adds nothing.
            if ((list is not null)
                && !list.OfType<HeidenhainDatumTable>().Any())
                list.Add(new HeidenhainDatumTable());
        }

        public INcDependency? GetNcDependency()
        {
            var host = this.ncDependencyListHost;
            if (host is null) return default;

            var list = host.PerCaseNcDependencyList;
            if (list is null) return default;

            // Yields the first table found, or null when the list holds none.
            return list.OfType<HeidenhainDatumTable>().FirstOrDefault();
        }

        public XElement MakeXmlSource(string baseDirectory, string? relFile, bool exhibitionOnly)
            => new(XName);
    }
}
