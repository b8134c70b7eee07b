/*
 * Refers to an STL file by path and reads it lazily. The first GetStl resolves the path against
 * BaseDirectory, parses binary or ASCII content, and caches the mesh until ReleaseStlCache drops
 * it. Only the path is written to XML; on reading, the generator's base directory is stored
 * alongside it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Geom;

/// <summary>
/// STL ファイル (バイナリ / ASCII) の幾何
/// </summary>
[DisplayName("STL File")]
public class StlFile : IStlSource, IMakeXmlSource, IExpandToBox3d, IReleaseStlCache, IDuplicate
{
	Stl cache;

	/// <summary>ファイルのパス (相対パスは <see cref="BaseDirectory"/> から)</summary>
	public string SourceFile { get; set; }
	public string BaseDirectory { get; set; }

	public StlFile(string sourceFile, string baseDirectory = null) { SourceFile = sourceFile; BaseDirectory = baseDirectory; }

	public static string XName => nameof(StlFile);
	public static void Reg(XFactory factory = null)
	{
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new StlFile(src.Element(nameof(SourceFile))?.Value, baseDirectory));
	}
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		=> new(XName, new XElement(nameof(SourceFile), SourceFile));

	public object Duplicate(params object[] res) => new StlFile(SourceFile, BaseDirectory);

	/// <summary>
	/// A relative SourceFile is combined with BaseDirectory; a null BaseDirectory leaves the path
	/// relative to the current directory.
	/// </summary>
	public Stl GetStl() => cache ??= Read(Path.Combine(BaseDirectory ?? "", SourceFile));
	public bool ReleaseStlCache()
	{
		var r = cache != null;
		cache = null;
		return r;
	}
	public void ExpandToBox3d(ref box3d_t dst) => GetStl().ExpandToBox3d(ref dst);

	/// <summary>STL ファイルを読む。長さが 84 + 50 × 三角形数に合えばバイナリ、でなければ ASCII。</summary>
	static Stl Read(string file)
	{
		var bytes = File.ReadAllBytes(file);
		// A binary STL has an 80-byte header, a 4-byte triangle count and 50 bytes per triangle,
		// so a count of 2 needs exactly 184 bytes. The long multiply keeps a large count from
		// overflowing int.
		if (bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length)
		{
			int n = (int)BitConverter.ToUInt32(bytes, 80);
			var stl = new Stl(n);
			using var reader = new BinaryReader(new MemoryStream(bytes, 84, bytes.Length - 84));
			vec3d_t V() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
			for (int i = 0; i < n; i++)
			{
				// Each 50-byte record holds a normal (skipped), three float vertices and a 2-byte
				// attribute.
				V();
				stl.Tris.Add(new tri3d_t(V(), V(), V()));
				reader.ReadUInt16();
			}
			return stl;
		}
		var ascii = new Stl();
		var ps = new List<vec3d_t>(3);
		foreach (var line in System.Text.Encoding.ASCII.GetString(bytes).Split('\n'))
		{
			var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			// Only "vertex" lines with at least three coordinates are used, and every three of
			// them form a triangle; normals and other lines are ignored.
			if (w.Length < 4 || w[0] != "vertex") continue;
			ps.Add(new vec3d_t(w.Skip(1).Take(3).Select(s => double.Parse(s, CultureInfo.InvariantCulture))));
			if (ps.Count == 3) { ascii.Tris.Add(new tri3d_t(ps[0], ps[1], ps[2])); ps.Clear(); }
		}
		return ascii;
	}
}
