/*
 * Models a solid of revolution about the Z axis from a list of (Z, R) profile points, stored in
 * XML as PairZr elements with Z and R attributes. GenStl first cleans the profile with
 * NormalizeProfile and picks a segment count from the resolution. It then builds one ring of
 * points per profile point, stitches neighbouring rings into side triangles, and closes the bottom
 * and top with fans to the axis. ExpandToBox3d works on the raw PairZrs rather than the normalized
 * profile.
 */
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom.Resolution;

namespace Hi.Geom;

/// <summary>
/// 回転断面円錐 (Z 軸回りに <see cref="PairZr"/> の断面を回した立体)
/// </summary>
[DisplayName("Cylindroid")]
public class Cylindroid : IStlSource, IGenStl, IMakeXmlSource, IExpandToBox3d, IDuplicate
{
	/// <summary>下から上への断面の点列</summary>
	public List<PairZr> PairZrs { get; set; }

	public Cylindroid(PairZr[] pairZrs) { PairZrs = pairZrs.ToList(); }
	/// <summary>
	/// Makes new PairZr objects for every point; a null source or a null list gives an empty
	/// profile.
	/// </summary>
	public Cylindroid(Cylindroid src) { PairZrs = src?.PairZrs?.Select(p => new PairZr(p.Z, p.R)).ToList() ?? new(); }

	public static string XName => nameof(Cylindroid);
	public static void Reg(XFactory factory = null)
	{
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new Cylindroid(src));
	}
	public Cylindroid(XElement src)
	{
		PairZrs = src.Elements(nameof(PairZr)).Select(e => new PairZr(
			XmlConvert.ToDouble(e.Attribute(nameof(PairZr.Z))!.Value), XmlConvert.ToDouble(e.Attribute(nameof(PairZr.R))!.Value))).ToList();
	}
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		=> new(XName, PairZrs.Select(p => new XElement(nameof(PairZr),
			new XAttribute(nameof(PairZr.Z), XmlConvert.ToString(p.Z)), new XAttribute(nameof(PairZr.R), XmlConvert.ToString(p.R)))));

	public object Duplicate(params object[] res) => new Cylindroid(this);

	/// <summary>null、有限でない点、連続する重複点を除き、下から上への順にする。</summary>
	public static IReadOnlyList<PairZr> NormalizeProfile(IEnumerable<PairZr> src)
	{
		var list = new List<PairZr>();
		foreach (var p in src)
		{
			if (p is null || !double.IsFinite(p.Z) || !double.IsFinite(p.R)) continue;
			// Only a point equal to the one just kept is dropped; equal points further apart stay.
			if (list.Count > 0 && list[^1].Z == p.Z && list[^1].R == p.R) continue;
			list.Add(p);
		}
		// The direction is judged by the first and last Z only, so a profile whose ends share Z
		// stays in the given order.
		if (list.Count > 1 && list[0].Z > list[^1].Z) list.Reverse();
		return list;
	}

	public Stl GetStl() => GenStl(null);

	/// <summary>円周を分割して側面と上下の蓋を三角形にする。</summary>
	public Stl GenStl(IPolarResolution2d resolution)
	{
		resolution ??= DefaultResolution;
		var zrs = NormalizeProfile(PairZrs);
		var stl = new Stl();
		// Fewer than two points enclose no surface, so the mesh is returned empty.
		if (zrs.Count < 2) return stl;
		double rMax = zrs.Max(p => Math.Abs(p.R));
		// n must be large enough that each step is at most AngleResolution_rad. When the largest
		// radius exceeds the chord tolerance, n must also keep the sag r(1 - cos(π/n)) within it.
		// With the defaults, 2π/5° gives 72; for rMax 10, π/acos(0.95) ≈ 9.9 rounds up to 10, so n
		// stays 72.
		int n = (int)Math.Ceiling(2 * Math.PI / resolution.AngleResolution_rad);
		if (rMax > resolution.LinearResolution_mm)
			n = Math.Max(n, (int)Math.Ceiling(Math.PI / Math.Acos(1 - resolution.LinearResolution_mm / rMax)));
		// At least three segments, so every ring is a polygon.
		n = Math.Max(3, n);
		// GenCircle gives n + 1 points, with the last repeating the first, so index i + 1 is valid
		// at i = n - 1.
		var rings = zrs.Select(p => p.GenCircle(n).ToArray()).ToList();
		for (int j = 0; j + 1 < rings.Count; j++)
			for (int i = 0; i < n; i++)
			{
				// Corners a and b lie on ring j, and c and d on ring j + 1. A triangle with two
				// corners on a zero-radius ring would collapse to a line, so it is skipped.
				vec3d_t a = rings[j][i], b = rings[j][i + 1], c = rings[j + 1][i + 1], d = rings[j + 1][i];
				if (zrs[j].R != 0) stl.Tris.Add(new tri3d_t(a, b, c));
				if (zrs[j + 1].R != 0) stl.Tris.Add(new tri3d_t(a, c, d));
			}
		var bottom = new vec3d_t(0, 0, zrs[0].Z);
		var top = new vec3d_t(0, 0, zrs[^1].Z);
		for (int i = 0; i < n; i++)
		{
			// Each end is closed by a fan to its axis point, except where the end radius is zero
			// and the side already reaches the axis.
			if (zrs[0].R != 0) stl.Tris.Add(new tri3d_t(bottom, rings[0][i + 1], rings[0][i]));
			if (zrs[^1].R != 0) stl.Tris.Add(new tri3d_t(top, rings[^1][i], rings[^1][i + 1]));
		}
		return stl;
	}
	/// <summary>
	/// Used whenever GenStl gets a null resolution, as it does from GetStl.
	/// </summary>
	static readonly PolarResolution2d DefaultResolution = new(0.5, MathUtil.ToRad(5));

	public void ExpandToBox3d(ref box3d_t dst)
	{
		if (PairZrs.Count == 0) return;
		// X and Y both use the largest absolute radius, so the box is a square prism about the
		// axis between the lowest and highest Z.
		double r = PairZrs.Max(p => Math.Abs(p.R));
		dst = dst.Expanded(new vec3d_t(-r, -r, PairZrs.Min(p => p.Z))).Expanded(new vec3d_t(r, r, PairZrs.Max(p => p.Z)));
	}

	public override string ToString() => $"{XName}, {string.Join("; ", PairZrs)}";
}
