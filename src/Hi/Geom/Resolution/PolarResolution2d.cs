/*
 * Carries the chord tolerance and the angular step used to mesh solids of revolution. It reads and
 * writes them as an XML element with one child per value, formatted by XmlConvert.
 */
using System.Xml;
using System.Xml.Linq;

namespace Hi.Geom.Resolution;

/// <summary>
/// 回転体の分解能
/// </summary>
public class PolarResolution2d : IPolarResolution2d
{
	public double LinearResolution_mm { get; }
	public double AngleResolution_rad { get; }

	public PolarResolution2d(double linearResolution_mm, double angleResolution_rad)
	{
		LinearResolution_mm = linearResolution_mm;
		AngleResolution_rad = angleResolution_rad;
	}

	public static string XName => nameof(PolarResolution2d);
	/// <summary>
	/// Both child elements must be present; if one is missing, the null-forgiving access throws.
	/// </summary>
	public PolarResolution2d(XElement src)
		: this(XmlConvert.ToDouble(src.Element(nameof(LinearResolution_mm))!.Value), XmlConvert.ToDouble(src.Element(nameof(AngleResolution_rad))!.Value)) { }
	public XElement ToXElement() => new(XName,
		new XElement(nameof(LinearResolution_mm), XmlConvert.ToString(LinearResolution_mm)),
		new XElement(nameof(AngleResolution_rad), XmlConvert.ToString(AngleResolution_rad)));

}
