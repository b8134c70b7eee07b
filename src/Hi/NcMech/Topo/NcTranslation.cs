/*
 * Extends DynamicTranslation with a key code, a stroke range in millimetres and a speed limit in
 * mm/s behind the INcStroke getters. Reg rebuilds it from the Axis and Len elements plus the
 * limits, MakeXmlSource writes the base XML under this type's name with the limits added, and
 * Clone copies axis, length and every limit.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;
using TalvoVan.Topo;

namespace Hi.NcMech.Topo
{
	/// <summary>
	/// A linear NC axis: a <see cref="DynamicTranslation"/> with its key code, stroke and speed limit.
	/// </summary>
	public class NcTranslation : DynamicTranslation, INcStroke
	{
		public static new string XName => nameof(NcTranslation);

		public static new void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new NcTranslation(
				TransformerXml.GetVec3d(src, nameof(Axis)), TransformerXml.GetDouble(src, nameof(Len)))
			{
				// A missing KeyCode element leaves KeyCode null; missing limits default to
				// infinities, leaving stroke and speed unbounded.
				KeyCode = src.Element(nameof(KeyCode))?.Value,
				StrokeMin_mm = TransformerXml.GetDouble(src, nameof(StrokeMin_mm), double.NegativeInfinity),
				StrokeMax_mm = TransformerXml.GetDouble(src, nameof(StrokeMax_mm), double.PositiveInfinity),
				SpeedLimit_mmds = TransformerXml.GetDouble(src, nameof(SpeedLimit_mmds), double.PositiveInfinity),
			});
		}

		public string KeyCode { get; set; }

		public double StrokeMin_mm { get; set; } = double.NegativeInfinity;

		public double StrokeMax_mm { get; set; } = double.PositiveInfinity;

		public double SpeedLimit_mmds { get; set; } = double.PositiveInfinity;

		public NcTranslation(vec3d_t axis, double len = 0) : base(axis, len) { }

		public string GetKeyCode() => KeyCode;

		public double GetStrokeMin() => StrokeMin_mm;

		public double GetStrokeMax() => StrokeMax_mm;

		public double GetSpeedLimit() => SpeedLimit_mmds;

		public override ITransformer Clone() => new NcTranslation(Axis, Len) { KeyCode = KeyCode, StrokeMin_mm = StrokeMin_mm, StrokeMax_mm = StrokeMax_mm, SpeedLimit_mmds = SpeedLimit_mmds };

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		{
			XElement src = base.MakeXmlSource(baseDirectory, relFile, exhibitionOnly);
			src.Name = XName;
			// KeyCode is written even when null, which gives an empty element; reading it back
			// then yields an empty string rather than null.
			src.Add(new XElement(nameof(KeyCode), KeyCode), new XElement(nameof(StrokeMin_mm), StrokeMin_mm),
				new XElement(nameof(StrokeMax_mm), StrokeMax_mm), new XElement(nameof(SpeedLimit_mmds), SpeedLimit_mmds));
			return src;
		}
	}
}
