/*
 * Wraps a Cylindroid together with a full length. When the profile's last point lies below
 * FullLength, a copy of the profile gets one more point at FullLength with the last radius. The
 * mesh and the bounding box both come from that extended copy. XML stores the Cylindroid as a
 * child element plus FullLength. Reg registers Cylindroid too, since the reading constructor
 * builds it through XFactory.GenByChild.
 */
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom.Resolution;

namespace Hi.Geom;

/// <summary>
/// 回転断面円錐の上端の半径のまま全長まで円柱を継ぎ足した立体
/// </summary>
[DisplayName("Extended Cylinder")]
public class ExtendedCylinder : IStlSource, IGenStl, IMakeXmlSource, IExpandToBox3d, IDuplicate
{
	public Cylindroid Cylindroid { get; set; }
	/// <summary>全長 (Z の上端)</summary>
	public double FullLength { get; set; }

	public ExtendedCylinder(Cylindroid cylindroid, double fullLength) { Cylindroid = cylindroid; FullLength = fullLength; }

	public static string XName => nameof(ExtendedCylinder);
	public static void Reg(XFactory factory = null)
	{
		factory ??= XFactory.Default;
		Cylindroid.Reg(factory);
		factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new ExtendedCylinder(src, baseDirectory, progress));
	}
	public ExtendedCylinder(XElement src, string baseDirectory, IProgress<IMessage> progress)
	{
		Cylindroid = XFactory.GenByChild<Cylindroid>(src.Element(nameof(Cylindroid)), baseDirectory, progress);
		FullLength = XmlConvert.ToDouble(src.Element(nameof(FullLength))!.Value);
	}
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName,
		new XElement(nameof(Cylindroid), Cylindroid?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
		new XElement(nameof(FullLength), XmlConvert.ToString(FullLength)));

	/// <summary>
	/// The profile points are copied, so edits to the duplicate do not reach this instance.
	/// </summary>
	public object Duplicate(params object[] res) => new ExtendedCylinder(new Cylindroid(Cylindroid), FullLength);

	/// <summary>継ぎ足した断面の回転体</summary>
	Cylindroid GetExtended()
	{
		var c = new Cylindroid(Cylindroid);
		// Works on a copy, so the stored profile is left unchanged. For example, a last point (Z
		// 30, R 5) with FullLength 50 adds (50, 5). The check uses the last stored point, before
		// NormalizeProfile reorders anything.
		if (c.PairZrs.Count > 0 && FullLength > c.PairZrs[^1].Z) c.PairZrs.Add(new PairZr(FullLength, c.PairZrs[^1].R));
		return c;
	}
	public Stl GetStl() => GenStl(null);
	public Stl GenStl(IPolarResolution2d resolution) => GetExtended().GenStl(resolution);
	public void ExpandToBox3d(ref box3d_t dst) => GetExtended().ExpandToBox3d(ref dst);
}
