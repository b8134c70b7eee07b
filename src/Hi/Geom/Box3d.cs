/*
 * Describes an axis-aligned box by its Min and Max corners. It reads and writes itself as an XML
 * element named after the type, and Reg adds its generator to an XFactory. It also yields a closed
 * 12-triangle mesh and can widen a bounding box.
 */
using System.ComponentModel;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Geom;

/// <summary>
/// 直方体の幾何
/// </summary>
[DisplayName("Box")]
public class Box3d : IStlSource, IMakeXmlSource, IExpandToBox3d, IDuplicate
{
	public vec3d_t Min { get; set; }
	public vec3d_t Max { get; set; }

	public Box3d(vec3d_t min, vec3d_t max) { Min = min; Max = max; }

	public static string XName => nameof(Box3d);
	public static void Reg(XFactory factory = null)
	{
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new Box3d(src));
	}
	public Box3d(XElement src) : this(new vec3d_t(src.Element(nameof(Min))!.Value), new vec3d_t(src.Element(nameof(Max))!.Value)) { }
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		=> new(XName, new XElement(nameof(Min), Min.ToString()), new XElement(nameof(Max), Max.ToString()));

	public object Duplicate(params object[] res) => new Box3d(Min, Max);

	/// <summary>外向きの 12 個の三角形</summary>
	public Stl GetStl()
	{
		var stl = new Stl(12);
		// The corner index bits pick Min or Max for each axis: bit 0 for x, bit 1 for y, bit 2 for
		// z. For example, P(5) is (Max.x, Min.y, Max.z).
		vec3d_t P(int i) => new((i & 1) == 0 ? Min.x : Max.x, (i & 2) == 0 ? Min.y : Max.y, (i & 4) == 0 ? Min.z : Max.z);
		int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
		foreach (var f in faces)
		{
			// Each four-corner face splits along its f0–f2 diagonal into (f0, f1, f2) and (f0, f2,
			// f3), which keeps the face's winding.
			stl.Tris.Add(new tri3d_t(P(f[0]), P(f[1]), P(f[2])));
			stl.Tris.Add(new tri3d_t(P(f[0]), P(f[2]), P(f[3])));
		}
		return stl;
	}
	public void ExpandToBox3d(ref box3d_t dst) => dst = dst.Expanded(Min).Expanded(Max);
}
