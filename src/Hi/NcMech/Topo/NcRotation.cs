/*
 * Extends DynamicRotation with a key code, a stroke range in radians and a speed limit in rad/s,
 * exposed through the INcStroke getters. Reg builds one from XML using Axis, Angle_rad and Pivot
 * for the rotation and reads the limits with open defaults; MakeXmlSource appends the same
 * elements to the base XML, and Clone copies them all.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;
using TalvoVan.Topo;

namespace Hi.NcMech.Topo
{
	/// <summary>
	/// A rotary NC axis: a <see cref="DynamicRotation"/> with its key code, stroke and speed limit.
	/// </summary>
	public class NcRotation : DynamicRotation, INcStroke
	{
		public static new string XName => nameof(NcRotation);

		public static new void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			// Missing stroke or speed elements fall back to negative and positive infinity, the
			// same as the property defaults, so an axis with no limits is unbounded.
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new NcRotation(
				TransformerXml.GetVec3d(src, nameof(Axis)), TransformerXml.GetDouble(src, nameof(Angle_rad)), TransformerXml.GetVec3d(src, nameof(Pivot)))
			{
				KeyCode = src.Element(nameof(KeyCode))?.Value,
				StrokeMin_rad = TransformerXml.GetDouble(src, nameof(StrokeMin_rad), double.NegativeInfinity),
				StrokeMax_rad = TransformerXml.GetDouble(src, nameof(StrokeMax_rad), double.PositiveInfinity),
				SpeedLimit_radds = TransformerXml.GetDouble(src, nameof(SpeedLimit_radds), double.PositiveInfinity),
			});
		}

		public string KeyCode { get; set; }

		public double StrokeMin_rad { get; set; } = double.NegativeInfinity;

		public double StrokeMax_rad { get; set; } = double.PositiveInfinity;

		public double SpeedLimit_radds { get; set; } = double.PositiveInfinity;

		public NcRotation(vec3d_t axis, double angle_rad = 0, vec3d_t pivot = default) : base(axis, angle_rad, pivot) { }

		public string GetKeyCode() => KeyCode;

		public double GetStrokeMin() => StrokeMin_rad;

		public double GetStrokeMax() => StrokeMax_rad;

		public double GetSpeedLimit() => SpeedLimit_radds;

		public override ITransformer Clone() => new NcRotation(Axis, Angle_rad, Pivot) { KeyCode = KeyCode, StrokeMin_rad = StrokeMin_rad, StrokeMax_rad = StrokeMax_rad, SpeedLimit_radds = SpeedLimit_radds };

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		{
			XElement src = base.MakeXmlSource(baseDirectory, relFile, exhibitionOnly);
			// The base element is renamed so that reading it back goes to the NcRotation generator
			// registered under this XName.
			src.Name = XName;
			src.Add(new XElement(nameof(KeyCode), KeyCode), new XElement(nameof(StrokeMin_rad), StrokeMin_rad),
				new XElement(nameof(StrokeMax_rad), StrokeMax_rad), new XElement(nameof(SpeedLimit_radds), SpeedLimit_radds));
			return src;
		}
	}
}
