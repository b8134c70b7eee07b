/*
 * Work offsets of the ISO coordinate systems (G54-G59, G59.x, G54.1 Pn) by coordinate id. The
 * table enumerates its entries in the order they were first set, and reads and writes them as
 * one element per id with the offset as vec3d_t text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Keywords.Generic;

namespace Hi.NcParsers.Dependencys.Generic;

/// <summary>
/// ISO 工件坐标系偏移表。
/// </summary>
public class IsoCoordinateTable : IIsoCoordinateConfig, IMakeXmlSource, IEnumerable<KeyValuePair<string, vec3d_t>>
{
    /// <summary>G54-G59 与扩展的 G59.1-G59.9。</summary>
    public static IReadOnlyList<string> ExtendedG59x => IsoKeywords.G54Series;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new IsoCoordinateTable(d));

    public static string XName => nameof(IsoCoordinateTable);

    readonly List<string> _ids = new();
    readonly Dictionary<string, vec3d_t> _offsets = new();

    public IsoCoordinateTable() { }

    /// <summary>以零偏移预置给定的坐标系。</summary>
    public IsoCoordinateTable(IEnumerable<string> coordinateIds)
    {
        foreach (var id in coordinateIds ?? [])
            SetCoordinateOffset(id, vec3d_t.Zero);
    }

    public IsoCoordinateTable(XElement src)
    {
        foreach (var e in src.Elements(nameof(CoordinateIds)))
            SetCoordinateOffset(e.Attribute(StringTable.aName()).Value, new vec3d_t(e.Value));
    }

    public IEnumerable<string> CoordinateIds => _ids;

    public bool TryGetCoordinateOffset(string coordId, out vec3d_t offset)
    {
        offset = default;
        return coordId != null && _offsets.TryGetValue(coordId, out offset);
    }

    public void SetCoordinateOffset(string coordId, vec3d_t offset)
    {
        if (!_offsets.ContainsKey(coordId))
            _ids.Add(coordId);
        _offsets[coordId] = offset;
    }

    public IEnumerator<KeyValuePair<string, vec3d_t>> GetEnumerator()
        => _ids.Select(id => new KeyValuePair<string, vec3d_t>(id, _offsets[id])).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, this.Select(p => new XElement(nameof(CoordinateIds), new XAttribute(StringTable.aName(), p.Key), p.Value.ToString())));
}
