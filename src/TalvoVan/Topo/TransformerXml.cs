/*
 * Writes vectors and matrices as comma-separated numbers and parses them back. A missing element
 * parses to null, and each getter then falls back to a default value.
 */
using Hi.Geom;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// XML text of the vectors and matrices that the transformers keep.
	/// </summary>
	internal static class TransformerXml
	{
		internal static XElement Element(string name, vec3d_t v) => new(name, Csv(v.x, v.y, v.z));

		/// <summary>
		/// All 16 entries of m.m are written in storage order; GetMat4d hands them back in the same
		/// order to the mat4d_t(double[]) constructor.
		/// </summary>
		internal static XElement Element(string name, mat4d_t m) => new(name, Csv(Enumerable.Range(0, 16).Select(i => m.m[i]).ToArray()));

		internal static vec3d_t GetVec3d(XElement src, string name)
		{
			double[] v = Parse(src.Element(name));
			// Only the first three numbers are read; fewer than three numbers throws.
			return v == null ? vec3d_t.Zero : new vec3d_t(v[0], v[1], v[2]);
		}

		internal static mat4d_t GetMat4d(XElement src, string name)
		{
			double[] v = Parse(src.Element(name));
			return v == null ? mat4d_t.Idt : new mat4d_t(v);
		}

		internal static double GetDouble(XElement src, string name, double fallback = 0)
			=> src.Element(name) is XElement e ? XmlConvert.ToDouble(e.Value) : fallback;

		/// <summary>
		/// The "R" format and the invariant culture make the text parse back to the same double,
		/// with "." as the decimal point, so the separator comma never meets a decimal comma; for
		/// example, (1,0.5,−2) gives "1,0.5,-2".
		/// </summary>
		private static string Csv(params double[] values) => string.Join(",", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

		/// <summary>
		/// A null element gives null, not an empty array.
		/// </summary>
		private static double[] Parse(XElement e) => e?.Value.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
	}
}
