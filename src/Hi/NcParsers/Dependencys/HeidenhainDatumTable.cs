/*
 * Holds two numbered tables of 3D offsets, presets and shifts, and lets ISO-style coordinate
 * lookups reach the preset table. A lookup turns G54–G59 into preset numbers 1–6, or takes the
 * number after the prefix from StringTable.CachedString3819(). Both constructors seed numbers 1–20
 * with zero vectors. The XML constructor then replaces a whole table when its element is present,
 * and MakeXmlSource writes both tables back in the same item/no layout. Coordinate lookups never
 * touch the shift table.
 */
using App.Localization;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Hi.NcParsers.Dependencys
{
	/// <summary>
	/// Heidenhain プリセット & シフト表。
	/// G54-G59 はプリセット番号 1-6 に対応する。
	/// </summary>
public class HeidenhainDatumTable : IIsoCoordinateConfig, INcDependency, IMakeXmlSource
{
	/// <summary>
	/// Limits CoordinateIds to G54–G59, meaning preset numbers 1–6, even though the tables are
	/// seeded up to 20.
	/// </summary>
	private const int G5xCount = 6;

	private Dictionary<int, vec3d_t> presetTable, shiftTable;

	// 標準プリセット ID の前置 (論理 ID に数字を足す).
	public const string PresetCoordinateIdPrefix = "DATUM_PRESET_";
	public const string ShiftCoordinateIdPrefix = "DATUM_SHIFT_";

	public Dictionary<int, vec3d_t>DatumPresetTable { get => presetTable; set => presetTable = value; }
	public Dictionary<int, vec3d_t>DatumShiftTable { get => shiftTable; set => shiftTable = value; }

	public vec3d_t GetDatumPreset(int q339)
	{
		// A number absent from the table reads as vec3d_t.Zero rather than failing, so a missing
		// preset can't be told apart from a zero one.
		return DatumPresetTable.TryGetValue(q339, out vec3d_t offset)
			? offset
			: vec3d_t.Zero;
	}

	public void SetDatumPreset(int q339, vec3d_t offset)
	{
		DatumPresetTable[q339] = offset;
	}

	public vec3d_t GetDatumShift(int tableId)
	{
		return DatumShiftTable.TryGetValue(tableId, out vec3d_t offset)
			? offset
			: vec3d_t.Zero;
	}

	public void SetDatumShift(int tableId, vec3d_t offset)
	{
		DatumShiftTable[tableId] = offset;
	}

	// -----------------------------------------------------------------
	// IIsoCoordinateConfig
	// -----------------------------------------------------------------

	public bool TryGetCoordinateOffset(string coordId, out vec3d_t offset)
	{
		int? d;
		if ((d = TryParsePresetIndex(coordId)).HasValue)
		{
			// A G5x id whose preset number is missing falls through to the prefix check below
			// before returning false.
			if (DatumPresetTable.TryGetValue(d.Value, out offset))
			{
				return true;
			}
		}
		if ((d = TryParseIndexWithPrefix(coordId, StringTable.CachedString3819())).HasValue)
		{
			if (DatumPresetTable.TryGetValue(d.Value, out offset))
			{
				return true;
			}
		}
		offset = default;
		return false;
	}

	public void SetCoordinateOffset(string coordId, vec3d_t offset)
	{
		int? d;
		if ((d = TryParsePresetIndex(coordId)).HasValue)
		{
			int value = d.Value;
			DatumPresetTable[value] = offset;
			return;
		}
		// Ids that match neither form leave the table unchanged, with no signal to the caller.
		if ((d = TryParseIndexWithPrefix(coordId, StringTable.CachedString3819())).HasValue)
		{
			int value = d.Value;
			DatumPresetTable[value] = offset;
		}
	}

	/// <summary>G54..G59 をプリセット番号 1..6 に変換する (それ以外は null).</summary>
	private static int? TryParsePresetIndex(string id)
	{
		if (id == null || id.Length != 3 || id[0] != 'G' || id[1] != '5' ||
			id[2] < '4' || id[2] > '9')
		{
			return null;
		}
		// E.g. "G57": '7' - '4' + 1 = 4.
		return id[2] - '4' + 1;
	}

	/// <summary>
	/// prefix + N の形式の ID から N を取り出す (一致しない場合は null).
	/// </summary>
	private static int? TryParseIndexWithPrefix(string id, string prefix)
	{
		if (id == null || !id.StartsWith(prefix, StringComparison.Ordinal))
		{
			return null;
		}
		// An empty or non-numeric remainder yields null, but a signed remainder such as "-3"
		// parses, so negative numbers can reach the table.
		return int.TryParse(id.Substring(prefix.Length), out int n) ? n : null;
	}

	public IEnumerable<string> CoordinateIds
	{
		get
		{
			for (int n = 0; n < G5xCount; n++)
			{
				// Tables loaded from XML may lack some of 1–6, and only present numbers are
				// reported; e.g. presets {1, 3} yield "G54" and "G56".
				if (DatumPresetTable.ContainsKey(n + 1))
				{
					yield return $"G{54 + n}";
				}
			}
		}
	}

	// -----------------------------------------------------------------
	// IXmlDependency
	// -----------------------------------------------------------------

	public static string XName => "datum_table";

	/// <summary>
	/// A null factory means XFactory.Default, and TryAdd leaves any generator already registered
	/// under XName in place.
	/// </summary>
	public static void Reg(XFactory factory = null)
	{
		(factory ?? XFactory.Default)
			.Generators.TryAdd(XName,
				delegate (XElement e, string f, string g, IProgress<IMessage> h, object[] i)
					{ return new HeidenhainDatumTable(e); });
	}

	public HeidenhainDatumTable()
	{
		DatumPresetTable = Enumerable.Range(1, 20).ToDictionary(static e => e, static e => default(vec3d_t));
		DatumShiftTable  = Enumerable.Range(1, 20).ToDictionary(static e => e, static e => default(vec3d_t));
	}

	public HeidenhainDatumTable(XElement src)
	{
		DatumPresetTable = Enumerable.Range(1, 20).ToDictionary(static e => e, static e => default(vec3d_t));
		DatumShiftTable  = Enumerable.Range(1, 20).ToDictionary(static e => e, static e => default(vec3d_t));

		// 属性 "no" を番号として読み込む.
		if (src.Element("presets") != null)
		{
			// The parsed items replace the seeded table entirely, so unlisted numbers are gone and
			// an empty presets element leaves an empty table. A duplicate no makes ToDictionary
			// throw, and a missing or non-integer no also throws.
			DatumPresetTable = src.Element("presets")!
				.Elements("item")
				.ToDictionary(
					static e => System.Xml.XmlConvert.ToInt32(e.Attribute("no")!.Value),
					static e => new vec3d_t(e.Value));
		}
		if (src.Element("shifts") != null)
		{
			DatumShiftTable = src.Element("shifts")!
				.Elements("item")
				.ToDictionary(
					static e => System.Xml.XmlConvert.ToInt32(e.Attribute("no")!.Value),
					static e => new vec3d_t(e.Value));
		}
	}

	/// <summary>
	/// Writes each entry as an item with its number in no and vec3d_t.ToString() as text, the
	/// layout the XML constructor parses with new vec3d_t(string).
	/// </summary>
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		=> new(XName,
				new XElement("presets", DatumPresetTable.Select(
					static e => new XElement("item", new XAttribute("no", e.Key), e.Value.ToString()))),
				new XElement("shifts", DatumShiftTable.Select(
					static e => new XElement("item", new XAttribute("no", e.Key), e.Value.ToString() ) )));
}
}
