using Hi.Geom;

namespace Hi.Cbtr;

/// <summary>
/// What one step took from the stock: the removed volume and the contact contours (on workpiece-geometry
/// coordinates) of the cutter against the material, closed polygons facing the motion.
/// </summary>
public class Substraction
{
	List<List<vec3d_t>> contactContours;
	byte[] contactContoursByteArray;

	public Substraction(List<List<vec3d_t>> contactContours, double removedVolume_mm3)
	{
		ContactContours = contactContours;
		RemovedVolume_mm3 = removedVolume_mm3;
	}

	public Substraction(BinaryReader reader)
	{
		RemovedVolume_mm3 = reader.ReadDouble();
		ContactContoursByteArray = reader.ReadBytes(reader.ReadInt32());
	}

	public void WriteBin(BinaryWriter writer)
	{
		writer.Write(RemovedVolume_mm3);
		writer.Write(ContactContoursByteArray.Length);
		writer.Write(ContactContoursByteArray);
	}

	public double RemovedVolume_mm3 { get; }

	public bool IsTouched => RemovedVolume_mm3 > 0 || ContactContours.Count > 0;

	/// <summary>The contact contours on workpiece-geometry coordinates.</summary>
	public List<List<vec3d_t>> ContactContours
	{
		get => contactContours;
		set
		{
			contactContours = value ?? new();
			contactContoursByteArray = null;
		}
	}

	/// <summary>The binary of <see cref="ContactContours"/>: the contour count, then each contour's point count and points.</summary>
	public byte[] ContactContoursByteArray
	{
		get => contactContoursByteArray ??= Hi.Common.BinIoUtil.GetBytesWithWriter(w =>
		{
			w.Write(contactContours.Count);
			foreach (var c in contactContours)
			{
				w.Write(c.Count);
				foreach (var p in c) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
			}
		});
		set
		{
			contactContours = Hi.Common.BinIoUtil.GetWithReader(r =>
				Enumerable.Range(0, r.ReadInt32()).Select(_ => Enumerable.Range(0, r.ReadInt32())
					.Select(_ => new vec3d_t(r.ReadDouble(), r.ReadDouble(), r.ReadDouble())).ToList()).ToList(), value);
			contactContoursByteArray = value;
		}
	}

	/// <summary>The total area of the contact contours [mm²].</summary>
	public double? ContactContoursArea => ContactContours.Sum(c =>
	{
		vec3d_t s = default;
		for (int i = 1; i + 1 < c.Count; i++)
			s += (c[i] - c[0]).GetCross(c[i + 1] - c[0]);
		return 0.5 * s.Length;
	});
}
