using Hi.Geom;

namespace Hi.Cbtr;

/// <summary>
/// The stock model: a grid of Z-dexels (columns of cube width <see cref="Resolution"/> over the box's XY,
/// each holding the material intervals along Z) from which the machining steps remove the swept bodies.
/// </summary>
public class CubeTree : IExpandToBox3d, IGetStl
{
	readonly List<(double lo, double hi)>[] columns;
	readonly int nx, ny;

	public box3d_t Box { get; }
	public double Resolution { get; }
	/// <summary>The largest side of the stock's box [mm].</summary>
	public double ReferenceSize_mm => Math.Max(Box.Dim.x, Math.Max(Box.Dim.y, Box.Dim.z));

	CubeTree(box3d_t box, double resolution_mm)
	{
		Box = box;
		Resolution = resolution_mm;
		nx = Math.Max(1, (int)Math.Ceiling(box.Dim.x / resolution_mm));
		ny = Math.Max(1, (int)Math.Ceiling(box.Dim.y / resolution_mm));
		columns = new List<(double, double)>[nx * ny];
		for (int i = 0; i < columns.Length; i++) columns[i] = new();
	}

	/// <summary>A full block over <paramref name="box"/>.</summary>
	public static CubeTree FromBox(box3d_t box, double resolution_mm)
	{
		var tree = new CubeTree(box, resolution_mm);
		foreach (var c in tree.columns) c.Add((box.Min.z, box.Max.z));
		return tree;
	}

	/// <summary>The material inside the closed mesh <paramref name="stl"/> (even-odd along each column).</summary>
	public static CubeTree FromStl(Stl stl, double resolution_mm)
	{
		var tree = new CubeTree(new box3d_t(stl), resolution_mm);
		var hits = tree.GetCrossings(stl.Tris);
		foreach (var (index, zs) in hits)
		{
			tree.OpenColumnCount += zs.Count % 2;
			zs.Sort();
			for (int k = 0; k + 1 < zs.Count; k += 2)
				tree.columns[index].Add((zs[k], zs[k + 1]));
		}
		return tree;
	}

	/// <summary>The columns the source mesh crosses an odd number of times: the mesh is not closed there.</summary>
	public int OpenColumnCount { get; private set; }

	/// <summary>The material volume [mm³].</summary>
	public double Volume_mm3
	{
		get
		{
			lock (columns)
				return columns.Sum(c => c.Sum(s => s.hi - s.lo)) * Resolution * Resolution;
		}
	}

	bool TryGetColumn(double x, double y, out int index)
	{
		int i = (int)Math.Floor((x - Box.Min.x) / Resolution), j = (int)Math.Floor((y - Box.Min.y) / Resolution);
		index = j * nx + i;
		return i >= 0 && j >= 0 && i < nx && j < ny;
	}

	/// <summary>Whether <paramref name="p"/> lies in the material.</summary>
	public bool IsInside(vec3d_t p)
	{
		if (!TryGetColumn(p.x, p.y, out int index))
			return false;
		lock (columns)
			return columns[index].Any(s => s.lo <= p.z && p.z <= s.hi);
	}

	/// <summary>Removes the convex body bounded by <paramref name="convexTris"/>: on each column the span between
	/// its lowest and highest crossing. Returns the removed volume [mm³].</summary>
	public double Remove(IReadOnlyList<tri3d_t> convexTris)
	{
		double removed = 0;
		var hits = GetCrossings(convexTris);
		lock (columns)
			foreach (var (index, zs) in hits)
			{
				double lo = zs.Min(), hi = zs.Max();
				var column = columns[index];
				for (int k = column.Count - 1; k >= 0; k--)
				{
					var s = column[k];
					double a = Math.Max(s.lo, lo), b = Math.Min(s.hi, hi);
					if (!(a < b)) continue;
					removed += b - a;
					column.RemoveAt(k);
					if (s.lo < a) column.Insert(k, (s.lo, a));
					if (b < s.hi) column.Insert(k + (s.lo < a ? 1 : 0), (b, s.hi));
				}
			}
		return removed * Resolution * Resolution;
	}

	/// <summary>The Z of each triangle's crossing with each column centre line, by column.</summary>
	Dictionary<int, List<double>> GetCrossings(IEnumerable<tri3d_t> tris)
	{
		var hits = new Dictionary<int, List<double>>();
		double w = Resolution;
		foreach (var t in tris)
		{
			var (a, b, c) = (t.p0, t.p1, t.p2);
			double det = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
			if (Math.Abs(det) < 1e-15) continue;
			int i0 = Math.Max(0, (int)Math.Floor((Math.Min(a.x, Math.Min(b.x, c.x)) - Box.Min.x) / w - 0.5));
			int i1 = Math.Min(nx - 1, (int)Math.Ceiling((Math.Max(a.x, Math.Max(b.x, c.x)) - Box.Min.x) / w - 0.5));
			int j0 = Math.Max(0, (int)Math.Floor((Math.Min(a.y, Math.Min(b.y, c.y)) - Box.Min.y) / w - 0.5));
			int j1 = Math.Min(ny - 1, (int)Math.Ceiling((Math.Max(a.y, Math.Max(b.y, c.y)) - Box.Min.y) / w - 0.5));
			for (int j = j0; j <= j1; j++)
				for (int i = i0; i <= i1; i++)
				{
					// The centre, nudged off exact edges and vertices.
					double x = Box.Min.x + (i + 0.5 + 1.3e-7) * w, y = Box.Min.y + (j + 0.5 + 1.7e-7) * w;
					double u = ((x - a.x) * (c.y - a.y) - (c.x - a.x) * (y - a.y)) / det;
					double v = ((b.x - a.x) * (y - a.y) - (x - a.x) * (b.y - a.y)) / det;
					if (u < 0 || v < 0 || u + v > 1) continue;
					int index = j * nx + i;
					if (!hits.TryGetValue(index, out var zs)) hits[index] = zs = new();
					zs.Add(a.z + u * (b.z - a.z) + v * (c.z - a.z));
				}
		}
		return hits;
	}

	public void ExpandToBox3d(ref box3d_t dst) => dst = dst.Expanded(Box);

	/// <summary>The faces of the material's dexels.</summary>
	public Stl GetStl()
	{
		var stl = new Stl();
		lock (columns)
			for (int index = 0; index < columns.Length; index++)
				foreach (var (lo, hi) in columns[index])
				{
					vec3d_t a = new(Box.Min.x + index % nx * Resolution, Box.Min.y + index / nx * Resolution, lo);
					var b = new vec3d_t(a.x + Resolution, a.y + Resolution, hi);
					stl.Tris.AddRange(new Box3d(a, b).GetStl().Tris);
				}
		return stl;
	}

	readonly HashSet<IDisposable> attached = new();

	/// <summary>Attaches a strip position to the stock: a position whose cut the stock carries.</summary>
	public void UpdateAttach(IDisposable pos)
	{
		lock (attached) attached.Add(pos);
	}

	public void Detach(IEnumerable<IDisposable> poses)
	{
		lock (attached) attached.ExceptWith(poses);
	}

	/// <summary>Disposes the retired strip positions off the calling thread.</summary>
	public static void DisposeBackground(IEnumerable<IDisposable> poses)
	{
		if (poses != null)
			Task.Run(() => { foreach (var p in poses) p.Dispose(); });
	}
}
