namespace Hi.Geom;

/// <summary>
/// A body that sweeps: moved rigidly from one pose to another, it gives triangles covering the swept volume:
/// the body at both poses and, for each step of the motion, the strips traced by its silhouette edges.
/// Turning motions are split into steps whose chord deviation stays within the tolerance.
/// </summary>
public class Sweptable
{
	readonly vec3d_t[] vertices;
	readonly int[][] tris;
	/// <summary>Each edge (lower vertex index, higher) with its one or two adjacent triangles.</summary>
	readonly List<(int a, int b, int f0, int f1)> edges = new();
	readonly double radius;

	public double FractionTolerance_mm { get; }

	public Sweptable(Stl stl, double fractionTolerance_mm)
	{
		FractionTolerance_mm = fractionTolerance_mm;
		var index = new Dictionary<vec3d_t, int>();
		var vs = new List<vec3d_t>();
		int Id(vec3d_t v)
		{
			if (!index.TryGetValue(v, out int i)) { i = vs.Count; index[v] = i; vs.Add(v); }
			return i;
		}
		tris = stl.Tris.Select(t => new[] { Id(t.p0), Id(t.p1), Id(t.p2) }).ToArray();
		vertices = [.. vs];
		radius = vertices.Select(v => v.Length).DefaultIfEmpty(0).Max();
		var faces = new Dictionary<(int, int), List<int>>();
		for (int f = 0; f < tris.Length; f++)
			for (int k = 0; k < 3; k++)
			{
				int a = tris[f][k], b = tris[f][(k + 1) % 3];
				var key = a < b ? (a, b) : (b, a);
				if (!faces.TryGetValue(key, out var list)) faces[key] = list = new();
				list.Add(f);
			}
		foreach (var (key, list) in faces)
			edges.Add((key.Item1, key.Item2, list[0], list.Count > 1 ? list[1] : -1));
	}

	/// <summary>Triangles covering the body swept from pose <paramref name="pre"/> to pose <paramref name="cur"/>.</summary>
	public List<tri3d_t> Sweep(mat4d_t pre, mat4d_t cur)
	{
		var rel = cur * pre.GetInverse();
		double trace = rel.m[0] + rel.m[5] + rel.m[10];
		double angle = Math.Acos(Math.Clamp((trace - 1) / 2, -1, 1));
		var axis = new vec3d_t(rel.m[6] - rel.m[9], rel.m[8] - rel.m[2], rel.m[1] - rel.m[4]);
		int n = angle < 1e-12 || axis.IsZero ? 1 : Math.Max(1, (int)Math.Ceiling(angle * Math.Sqrt(radius / (8 * FractionTolerance_mm))));
		var dst = new List<tri3d_t>();
		AddBody(pre, dst);
		var a = pre;
		for (int i = 1; i <= n; i++)
		{
			// The body's origin moves straight while the body turns about it.
			var b = new mat4d_t(axis, angle * i / n) * pre.NoTransMat;
			b.Trans = vec3d_t.Interpolate(pre.Trans, cur.Trans, (double)i / n);
			if (i == n) b = cur;
			AddStrips(a, b, dst);
			AddBody(b, dst);
			a = b;
		}
		return dst;
	}

	/// <summary>Triangles covering the body at pose <paramref name="cur"/> moved up its own axis by <paramref name="thickness_mm"/>.</summary>
	public List<tri3d_t> Sweep(mat4d_t cur, double thickness_mm)
		=> Sweep(cur, new mat4d_t(new vec3d_t(0, 0, thickness_mm)) * cur);

	void AddBody(mat4d_t mat, List<tri3d_t> dst)
	{
		foreach (var t in tris)
			dst.Add(new tri3d_t(vertices[t[0]] * mat, vertices[t[1]] * mat, vertices[t[2]] * mat));
	}

	/// <summary>Strips traced from <paramref name="a"/> to <paramref name="b"/> by the edges between a face looking along the motion and one that does not, and by open edges.</summary>
	void AddStrips(mat4d_t a, mat4d_t b, List<tri3d_t> dst)
	{
		vec3d_t Normal(int f) => (vertices[tris[f][1]] - vertices[tris[f][0]]).GetCross(vertices[tris[f][2]] - vertices[tris[f][0]]).GetMulWithoutTrans(a);
		foreach (var (i, j, f0, f1) in edges)
		{
			vec3d_t ia = vertices[i] * a, ja = vertices[j] * a, ib = vertices[i] * b, jb = vertices[j] * b;
			var move = (ib + jb - ia - ja) / 2;
			if (f1 >= 0 && Normal(f0).Dot(move) > 0 == Normal(f1).Dot(move) > 0)
				continue;
			dst.Add(new tri3d_t(ia, ja, jb));
			dst.Add(new tri3d_t(ia, jb, ib));
		}
	}
}
