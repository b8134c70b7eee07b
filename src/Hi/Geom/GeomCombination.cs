/*
 * Groups several geometry sources into one. Each child is built from an XML element through
 * XFactory, skipping any that cannot load, and is written back as its own element. Meshes come out
 * per child as StlBody items, with nested combinations contributing their own bodies, and GenStl
 * merges all their triangles into one Stl. Bounding boxes and cache release are passed on to the
 * children that support them.
 */
using System.ComponentModel;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom.Resolution;

namespace Hi.Geom;

/// <summary>
/// 幾何の組み合わせ
/// </summary>
[DisplayName("Geometry Combination")]
public class GeomCombination : IStlSource, IGenStl, IGenStlBodies, IMakeXmlSource, IExpandToBox3d, IReleaseStlCache
{
	public List<IStlSource> StlSources { get; set; } = new();

	public GeomCombination() { }

	public static string XName => nameof(GeomCombination);
	public static void Reg(XFactory factory = null)
	{
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new GeomCombination(src, baseDirectory, progress));
	}
	public GeomCombination(XElement src, string baseDirectory, IProgress<IMessage> progress)
	{
		StlSources = XFactory.GenListSkippingUnloadable<IStlSource>(src.Elements(), baseDirectory, progress);
	}
	/// <summary>
	/// A null child gives null content, which the XElement constructor ignores.
	/// </summary>
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		=> new(XName, StlSources.Select(s => (s as IMakeXmlSource)?.MakeXmlSource(baseDirectory, null, exhibitionOnly)));

	public IEnumerable<StlBody> GenStlBodies(IPolarResolution2d resolution)
	{
		foreach (var s in StlSources)
		{
			// Any other child uses GenStl when it accepts a resolution and GetStl otherwise; a
			// null mesh yields no body.
			if (s is IGenStlBodies bodies) { foreach (var b in bodies.GenStlBodies(resolution)) yield return b; }
			else if ((s is IGenStl gen ? gen.GenStl(resolution) : s.GetStl()) is Stl stl) yield return new StlBody(stl, s);
		}
	}
	public Stl GenStl(IPolarResolution2d resolution) => new(GenStlBodies(resolution).SelectMany(b => b.Stl.Tris).ToList());
	public Stl GetStl() => GenStl(null);
	public void ExpandToBox3d(ref box3d_t dst)
	{
		foreach (var s in StlSources.OfType<IExpandToBox3d>()) s.ExpandToBox3d(ref dst);
	}
	/// <summary>
	/// Calls every child that has a cache, and returns true when any of them released one.
	/// </summary>
	public bool ReleaseStlCache() => StlSources.OfType<IReleaseStlCache>().Aggregate(false, (r, s) => s.ReleaseStlCache() | r);
}
