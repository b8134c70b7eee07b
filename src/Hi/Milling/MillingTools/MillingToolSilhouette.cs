/*
 * Builds a lathe-style silhouette of a milling tool, made of flute, shank and holder Z/R profiles,
 * in the frame of one reference anchor, plus the Z offsets of the holder tail (nose) and spindle
 * mount (gauge). CreateFromTool picks that anchor and sends each part through From. A part whose
 * transform is a pure Z shift and whose geometry exposes a Z/R profile keeps that profile,
 * shifted. Otherwise its mesh is transformed and reduced to a radial envelope. A part that cannot
 * be resolved or fails ValidLathing becomes null.
 */
using Hi.Geom;
using Hi.Geom.Resolution;
using NormeTo;
using TalvoVan.Topo;
using Hi.Milling.Cutters;
using Hi.NcMech.Holders;
using Hi.NcMech.Solids;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Hi.Milling.MillingTools
{
	/// <summary>
	/// 지정된 회전축 방향, 축 방향 거리를 따라 다른 정보를 담지 않는 밀링공구의 실루엣입니다.
	/// </summary>
	public sealed record MillingToolSilhouette( MillingToolSilhouettePart Flute, MillingToolSilhouettePart Shank, MillingToolSilhouettePart Holder, double NoseZ_mm, double GaugeZ_mm)
	{
		internal const int EnvelopeSampleCount = 170;


		#region From Asmb

		internal static MillingToolSilhouette CreateFromTool(MillingTool millingTool)
		{
			IHolder holder = millingTool.Holder;
			ICutter cutter = millingTool.Cutter;
			Asmb asmb = millingTool.Asmb;
			// The reference anchor falls back from the cutter tip to the holder tail mount to the
			// spindle mount, and every Z offset below is measured from it.
			Anchor asmbAnchor = cutter?.CutterTip ?? holder?.GetTailMount() ?? millingTool.SpindleMount;
			MillingToolSilhouettePart fluteIfDepicted,strutIfDepicted;
			if (cutter is MillingCutter millingCutter)
			{
				Anchor cutterTip = millingCutter.CutterTip;
				IShaperProfile shaperProfile = millingCutter.ShaperProfile;
				List<PairZr> zrList = shaperProfile?.GetZrList();
				PairZr lastIfAny = zrList?.LastOrDefault(pe => pe is not null);
				// A custom spinning profile goes through the assembly path; otherwise the
				// profile's own Z/R list is used with zero offset, taken as already being in the
				// cutter-tip frame, and a profile with no list leaves the flute null.
				if (shaperProfile is CustomSpinningProfile csp) fluteIfDepicted = From(asmb, asmbAnchor, cutterTip, csp.Geom, null);
				else if (zrList is null) fluteIfDepicted = null;
				else fluteIfDepicted = From(zrList,0d);
				// The last non-null flute point is passed as the designated head, so an
				// extended-cylinder beam starts from that point with that point's radius.
				strutIfDepicted = From(asmb, asmbAnchor, cutterTip, millingCutter.UpperBeamGeom, lastIfAny);
			}
			else
			{
				fluteIfDepicted = From(asmb, asmbAnchor, cutter?.ShaperTopoBrick?.GetAnchor(), cutter?.ShaperTopoBrick?.GetSolid()?.GetSourceGeom(), null);
				strutIfDepicted = From(asmb, asmbAnchor, cutter?.StrutTopoBrick?.GetAnchor(), cutter?.StrutTopoBrick?.GetSolid()?.GetSourceGeom(), null);
			}

			MillingToolSilhouettePart holderIfDepicted = holder is null ? null : From(asmb, asmbAnchor, holder.GetAnchor(), holder.GetSolid()?.GetSourceGeom(), null);

			MillingToolSilhouettePart flute = fluteIfDepicted;
			MillingToolSilhouettePart shank = strutIfDepicted;
			MillingToolSilhouettePart shrink = holderIfDepicted;
			Asmb asmb_ = asmb;
			Anchor asmbAnchor_ = asmbAnchor;
			Anchor tailAnchor = holder?.GetTailMount() ?? millingTool.SpindleMount;
			// Z translation from the reference anchor to the holder tail, or to the spindle mount
			// if there is no holder; it is NaN when the assembly gives no transform between them.
			double noseZ_mm = GetAxisOffset(asmb_, asmbAnchor_, tailAnchor);
			double gaugeZ_mm = GetAxisOffset(asmb, asmbAnchor, millingTool.SpindleMount);
			return new MillingToolSilhouette(flute, shank, shrink, noseZ_mm, gaugeZ_mm);
		}

		static double GetAxisOffset(Asmb asmb, Anchor start, Anchor goal)
		{
			if(!asmb.TryGetMat4d(start, goal, out mat4d_t mat4d)) return double.NaN;
			return mat4d.Trans.z;
		}

		static MillingToolSilhouettePart From(Asmb asmb, Anchor asmbAnchor, Anchor tailAnchor, IGetStl geom, PairZr geomHeadIfDesignated)
		{
			// Unwraps nested solids down to their source geometry before any type tests.
			for(; geom is Solid solid; ) geom = solid.GetSourceGeom();
			if (geom is null || tailAnchor is null || !asmb.TryGetMat4d(asmbAnchor, tailAnchor, out mat4d_t mat4d)) return null;

			if (TryGetAxisAlignedOffsetZ(mat4d, out double offsetZ) &&
				TryGetZrComplexIfAvailable(geom, geomHeadIfDesignated, out IReadOnlyList<PairZr> zrList, out double additionalOffsetZ))
				return From(zrList, offsetZ + additionalOffsetZ);

			// Mesh fallback: generatable geometry is tessellated with a null resolution, and other
			// geometry supplies its own mesh.
			return From(geom is IGenStl geomGeneratable?geomGeneratable.GenStl((IPolarResolution2d)null):geom.GetStl(), mat4d);
		}

		static bool TryGetZrComplexIfAvailable(IGetStl geom, PairZr geomHeadIfDesignated, out IReadOnlyList<PairZr> zrList, out double additionalOffsetZ)
		{
			additionalOffsetZ = 0d;
			switch (geom)
			{
				case Solid solid:
					return TryGetZrComplexIfAvailable(solid.GetSourceGeom(), geomHeadIfDesignated, out zrList, out additionalOffsetZ);
				case Cylindroid cylindroid:
					zrList = cylindroid.PairZrs?.ToArray();
					return zrList is not null;
				case ExtendedCylinder extendedCylinder:
					// With a designated head, the cylinder collapses to two points, the head and
					// (FullLength, head R); for example, head (10, 3) and FullLength 50 give (10,
					// 3), (50, 3).
					zrList = geomHeadIfDesignated is null ? extendedCylinder.Cylindroid.PairZrs : [geomHeadIfDesignated, new(extendedCylinder.FullLength, geomHeadIfDesignated.R)];
					return true;
				case TransformationGeom transformationGeom:
					if (MillingTool.TryGetAxisAlignedOffsetZ(transformationGeom.Transformer, out double offsetZ) &&
						TryGetZrComplexIfAvailable(transformationGeom.Geom, null, out zrList, out double innerOffsetZ))
					{
						// Offsets of nested transformation layers add up along the chain.
						additionalOffsetZ = offsetZ + innerOffsetZ;
						return true;
					}
					else
					{
						zrList = null;
						return false;
					}
				case IGetZrList zrs:
					zrList = zrs.GetZrList();
					return zrList is not null;
				case IGetZrContour zrc:
					zrList = zrc.GetZrContour(MillingCutter.DefaultAngleResolution_rad)?.ToArray();
					return zrList is not null;
				default:
					zrList = null;
					return false;
			}
		}

		/// <summary>
		/// 변환 행렬이 축정렬 변환이어서 Z 오프셋으로 완전히 표현되는 경우 그 Z 오프셋을 돌려줍니다.
		/// </summary>
		static bool TryGetAxisAlignedOffsetZ(mat4d_t mat4d, out double offsetZ)
		{
			vec3d_t trans = mat4d.Trans;
			offsetZ = trans.z;
			// Counts as a pure Z shift only when MillingTool accepts the matrix and the X and Y
			// translations are both within 1e-9.
			return MillingTool.TryGetAxisAlignedOffsetZ(mat4d) && Math.Abs(trans.x) <= 1e-9 && Math.Abs(trans.y) <= 1e-9;
		}

		#endregion


		static MillingToolSilhouettePart From(IEnumerable<PairZr> minimalZr, double offsetZ)
		{
			// Null points and points with non-finite Z or R are dropped before normalization.
			IReadOnlyList<PairZr> source = Cylindroid.NormalizeProfile(minimalZr.Where(pe => pe is not null && double.IsFinite(pe.Z) && double.IsFinite(pe.R)));
			List<PairZr> vertices = new(source.Count + 1);
			for (int i = 0; i < source.Count; i++)
			{
				PairZr current = source[i];
				if (i > 0)
				{
					PairZr previous = source[i - 1];
					// When R changes sign between neighbours, a zero-radius vertex is inserted at
					// the linear crossing; for example, (0, 2) to (4, -2) gives z = 0 + 4·2/4 = 2,
					// so (2 + offsetZ, 0).
					if (previous.R * current.R < 0d) vertices.Add(new(previous.Z + (current.Z - previous.Z) * previous.R / (previous.R - current.R) + offsetZ, 0d));
				}
				vertices.Add(new(current.Z + offsetZ, Math.Abs(current.R)));
			}
			// Removes vertices whose shifted Z became non-finite, as happens when offsetZ is NaN.
			vertices.RemoveAll(z => !double.IsFinite(z.Z));
			if (!ValidLathing(vertices)) return null;
			return new(vertices, false);
		}

		static MillingToolSilhouettePart From(Stl stl, mat4d_t mat4d)
		{
			List<tri3d_t> tris = stl?.Tris;
			if (tris is null || tris.Count == 0) return null;
			// Triangles are moved into the reference frame and sampled into a radial envelope with
			// EnvelopeSampleCount samples.
			List<PairZr> zrList = PairZrUtil.GetRadialEnvelope(tris.Select(tri => new tri3d_t(tri, mat4d)), EnvelopeSampleCount);
			if (!ValidLathing(zrList)) return null;
			return new(zrList, true);
		}

		/// <summary>
		/// A usable profile needs at least two points and at least one positive radius.
		/// </summary>
		static bool ValidLathing(List<PairZr> lathingZr) => lathingZr.Count >= 2 && lathingZr.Any(zr => zr.R > 0d);


		#region Equatables

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("CaySilhouette { ");
			if (this.PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}
		private bool PrintMembers(StringBuilder builder)
		{
			// Parts are printed through their own ToString, so the stack depth is checked before
			// appending them.
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Flute = ");
			builder.Append((object?)Flute);
			builder.Append(", ");
			builder.Append("Shank = ");
			builder.Append((object?)Shank);
			builder.Append(", ");
			builder.Append("Holder = ");
			builder.Append((object?)Holder);
			builder.Append(", ");
			builder.Append("NoseZ_mm = ");
			builder.Append(NoseZ_mm.ToString());
			builder.Append(", ");
			builder.Append("GaugeZ_mm = ");
			builder.Append(GaugeZ_mm.ToString());
			return true;
		}

		#endregion
	}
}
