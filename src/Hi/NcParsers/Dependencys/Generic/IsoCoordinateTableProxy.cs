/*
 * Stands in a pipeline for the per-case IsoCoordinateTable; a table it adds is seeded with zero
 * offsets for the coordinate ids given to it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Generic;

public sealed class IsoCoordinateTableProxy : NcDependencyTableProxy<IsoCoordinateTable>
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new IsoCoordinateTableProxy(d));

    public static string XName => nameof(IsoCoordinateTableProxy);

    /// <summary>新建表格时预置的坐标系。</summary>
    public List<string> SeedCoordinateIds { get; set; } = new();

    public IsoCoordinateTableProxy() { }

    public IsoCoordinateTableProxy(IEnumerable<string> seedCoordinateIds) => SeedCoordinateIds = seedCoordinateIds.ToList();

    public IsoCoordinateTableProxy(XElement src) : this(src.Elements(nameof(SeedCoordinateIds)).Select(e => e.Value)) { }

    protected override string ProxyXName => XName;

    protected override IsoCoordinateTable CreateTable() => new(SeedCoordinateIds);

    public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, SeedCoordinateIds.Select(id => new XElement(nameof(SeedCoordinateIds), id)));
}
