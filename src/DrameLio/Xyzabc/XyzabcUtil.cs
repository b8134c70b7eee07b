/*
 * Extension helpers for XYZABC machine tools. They write and read the six axis positions held by
 * the device's transformers, check that the machining chain has table and tool end anchors, and
 * derive collision pairs and anchor-to-solid maps from the assembly. Writes go through ApplyMc,
 * which batches transformers backed by a direct branch into one Branch.ApplyStep call and sets the
 * rest one by one. Reads go through GetMcValues, which reads branch-backed axes by handle in one
 * native call and falls back to each transformer's Step otherwise.
 */
using App.Localization;
using App.Motion;
using App.Selection;
using Hi.Collision;
using Hi.Geom;
using NormeTo.MachiningEquipmentUtils;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Solids;
using Hi.NcMech.Xyzabc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameLio.Xyzabc
{
	public static class XyzabcUtil
	{
		/// <summary>
		/// 3축 방향에 대해 mcX (mcX, mcY, mcZ)를 설정합니다.
		/// </summary>
		public static void SetMc(this IXyzabcAxes device, double mcX, double mcY, double mcZ)
		{
			ApplyMc(new IDynamicRegular[] { device.GetTransformerX(), device.GetTransformerY(), device.GetTransformerZ() }, new double[] { mcX, mcY, mcZ });
		}

		/// <summary>
		/// 6축 방향에 대해 mcX (mcX, mcY, mcZ, mcA, mcB, mcC)를 설정합니다.
		/// </summary>
		public static void SetMc(this IXyzabcAxes device, double mcX, double mcY, double mcZ, double mcA, double mcB, double mcC)
		{
			ApplyMc(new IDynamicRegular[] { device.GetTransformerX(), device.GetTransformerY(), device.GetTransformerZ(), device.GetTransformerA(), device.GetTransformerB(), device.GetTransformerC() }, new double[] { mcX, mcY, mcZ, mcA, mcB, mcC });
		}

		/// <summary>
		/// 연속된 dvr 묶음에 대해 단일 batch 호출로 mc를 설정한다.
		/// </summary>
		private static void ApplyMc(IDynamicRegular[] dvrs, double[] mcValues)
		{
			// The three arrays fill in step, with pairedCount as their shared used length. A null
			// transformer is skipped, so that axis keeps its current value.
			Branch[] branches = new Branch[dvrs.Length];
			var pairedDvrs = new ITransformer[dvrs.Length];
			double[] pairedValues = new double[dvrs.Length];
			int pairedCount = 0;
			for (int i = 0; i < dvrs.Length; i++)
			{
				var dvr = dvrs[i];
				if (dvr == null) continue;
				var branch = TransformerCodec.GetDirectBranch(dvr);
				// Transformers without a direct branch, or whose link continues to a next link,
				// get Step set directly instead of joining the batch.
				if (branch == null || TransformerLink.LinkOf(dvr)?.NextLinkRef != null)
				{
					dvr.Step = mcValues[i];
				}
				else
				{
					branches[pairedCount] = branch;
					pairedDvrs[pairedCount] = dvr;
					pairedValues[pairedCount] = mcValues[i];
					pairedCount++;
				}
			}
			if (pairedCount == 0) return;

			// Arrays are compacted so ApplyStep sees only paired entries. For example, four
			// batched axes out of six resize each array to length 4.
			if (pairedCount < branches.Length)
			{
				Array.Resize(ref branches, pairedCount);
				Array.Resize(ref pairedDvrs, pairedCount);
				Array.Resize(ref pairedValues, pairedCount);
			}
			Branch.ApplyStep(branches, pairedDvrs, pairedValues);
		}

		public static void SetMc(this IXyzabcAxes device, dvec3d_t mc)
		{
			// The point fills X, Y and Z, and the normal fills A, B and C.
			SetMc(device, mc.Point.X, mc.Point.Y, mc.Point.Z, mc.Normal.X, mc.Normal.Y, mc.Normal.Z);
		}

		public static void SetMc(this IXyzabcAxes device, vec3d_t mcXyz)
		{
			SetMc(device, mcXyz.X, mcXyz.Y, mcXyz.Z);
		}

		public static void SetMcAbc_rad(this IXyzabcAxes device, vec3d_t mcAbc_rad)
		{
			ApplyMc(new IDynamicRegular[] { device.GetTransformerA(), device.GetTransformerB(), device.GetTransformerC() }, new double[] { mcAbc_rad.x, mcAbc_rad.y, mcAbc_rad.z });
		}

		public static void GetMcAbc_rad(this IXyzabcAxes device, out Abc mcAbc_rad)
		{
			double[] values = GetMcValues(device);
			// Indices 3 to 5 are A, B and C, following the X, Y, Z, A, B, C order used by
			// ReadTransformerState.
			mcAbc_rad = new Abc(values[3], values[4], values[5]);
		}

		public static void GetMc(this IXyzabcAxes device, out double mcX, out double mcY, out double mcZ, out double mcA, out double mcB, out double mcC)
		{
			double[] values = GetMcValues(device);
			mcX = values[0];
			mcY = values[1];
			mcZ = values[2];
			mcA = values[3];
			mcB = values[4];
			mcC = values[5];
		}

		public static void GetMc(this IXyzabcAxes device, out dvec3d_t mc)
		{
			double[] values = GetMcValues(device);
			mc = new dvec3d_t(values[0], values[1], values[2], values[3], values[4], values[5]);
		}

		public static dvec3d_t GetMcXyzabc(this IXyzabcAxes device)
		{
			GetMc(device, out dvec3d_t mc);
			return mc;
		}

		private static double[] GetMcValues(IXyzabcAxes device)
		{
			long[] handles = new long[6];
			double[] fallbackSteps = new double[6];
			ReadTransformerState(device, handles, fallbackSteps);
			double[] steps = new double[6];
			// One native call reads every axis that has a nonzero branch handle.
			TopoInterop.TopoGetSteps(handles, steps, 6);
			// Keeps the device reachable until the native read has returned.
			GC.KeepAlive(device);
			for (int i = 0; i < 6; i++)
			{
				// A zero handle marks an axis without an active branch. Its value comes from the
				// transformer's Step, or NaN when that transformer is missing; a missing A
				// transformer, for instance, gives values[3] = NaN.
				if (handles[i] == 0L)
					steps[i] = fallbackSteps[i];
			}
			return steps;
		}

		/// <summary>
		/// Both arrays must hold at least six entries and are filled in X, Y, Z, A, B, C order.
		/// Branch-backed axes get their handle and a NaN placeholder, and the others get handle 0
		/// and their Step.
		/// </summary>
		internal static void ReadTransformerState(IXyzabcAxes device, long[] handles, double[] fallbackSteps)
		{
			IDynamicRegular[] dvrs = new IDynamicRegular[] { device.GetTransformerX(), device.GetTransformerY(), device.GetTransformerZ(), device.GetTransformerA(), device.GetTransformerB(), device.GetTransformerC() };
			for (int i = 0; i < 6; i++)
			{
				var dvr = dvrs[i];
				// Reading uses the active branch, whereas ApplyMc writes through the direct
				// branch.
				var branch = TransformerCodec.GetActiveBranch(dvr);
				if (branch != null)
				{
					handles[i] = branch.GetHandle();
					fallbackSteps[i] = double.NaN;
				}
				else
				{
					handles[i] = 0L;
					fallbackSteps[i] = dvr != null ? dvr.Step : double.NaN;
				}
			}
		}

		public static void RequireEndAnchor(this IMachiningChain src, IGetAnchor mount, string keyword, string role)
		{
			// A present anchor passes. A null mount, or a mount without an anchor, falls through
			// and throws.
			if (mount?.GetAnchor() != null)
				return;
			Asmb asmb = src.GetAsmb();
			// Candidates are anchor names that equal the keyword only when case is ignored, such
			// as "tool" for a keyword "Tool". A null assembly gives no candidates, and the hint
			// stays empty.
			string[] candidates = asmb?.DescendantAnchors()
				.Select(anchor => anchor.Name)
				.Where(name => name != null && name != keyword && name.Equals(keyword, StringComparison.OrdinalIgnoreCase))
				.Distinct()
				.ToArray() ?? Array.Empty<string>();
			string hint = candidates.Length == 0
				? string.Empty
				: $"{StringTable.CachedText158()}{string.Join(StringTable.CachedText145(), candidates.Select(name => StringTable.CachedWrapText() + name + StringTable.CachedWrapText()))}{StringTable.CachedText135()}{StringTable.CachedText159()}{StringTable.CachedText160()}{keyword}{StringTable.CachedText161()}";
			throw new InvalidOperationException($"{StringTable.CachedText162()}{role}{StringTable.CachedText163()}{keyword}{StringTable.CachedText161()}{hint}");
		}

		public static void RequireEndAnchors(this IMachiningChain src)
		{
			// The table mount is checked first, so when both anchors are missing only the table
			// error is raised.
			RequireEndAnchor(src, src.GetTableMount(), StringTable.CachedText140(), StringTable.CachedText164());
			RequireEndAnchor(src, src.GetToolMount(), StringTable.CachedText142(), StringTable.CachedText165());
		}

		public static List<CollisionIndexPair> GenerateCollisionIndexPairs(this IXyzabcMachineTool xyzabcChain)
		{
			RequireEndAnchors(xyzabcChain);
			Anchor toolAnchor = xyzabcChain.GetToolMount().GetAnchor();
			Anchor tableAnchor = xyzabcChain.GetTableMount().GetAnchor();
			List<Anchor> toolChain = xyzabcChain.GetAsmb().GetAnchorChain(xyzabcChain.GetAnchor(), toolAnchor);
			List<Anchor> tableChain = xyzabcChain.GetAsmb().GetAnchorChain(xyzabcChain.GetAnchor(), tableAnchor);

			// Each chain runs from the machine's own anchor to the end anchor, and the end anchor
			// itself is left out. Two names from the string table are removed, and List.Remove
			// drops only their first occurrence. The fixed side keys are then appended.
			List<string> toolKeys = toolChain.Where(anchor => !ReferenceEquals(anchor, toolAnchor)).Select(anchor => anchor.Name).ToList();
			toolKeys.Remove(StringTable.CachedText166());
			toolKeys.Remove(StringTable.CachedText167());
			toolKeys.AddRange(CollidableComponentUtil.ToolSideKeys);

			List<string> workKeys = tableChain.Where(anchor => !ReferenceEquals(anchor, tableAnchor)).Select(anchor => anchor.Name).ToList();
			workKeys.Remove(StringTable.CachedText166());
			workKeys.Remove(StringTable.CachedText167());
			workKeys.AddRange(CollidableComponentUtil.WorkSideKeys);

			// Work-side keys are passed first and tool-side keys second.
			return CollidableComponentUtil.GenerateCollisionIndexPairs(workKeys, toolKeys);
		}

		public static void BuildAnchorToSolid(this Dictionary<Anchor, Solid> dstAnchorToSolidDictionary, IEnumerable<Anchor> anchors, Dictionary<string, Solid> keyToSolid)
		{
			foreach (Anchor anchor in anchors)
			{
				// Anchors with no name or no matching solid are skipped. Dictionary.Add throws if
				// an anchor is already in the destination or appears twice in the input.
				if (anchor.Name != null && keyToSolid.TryGetValue(anchor.Name, out Solid solid))
					dstAnchorToSolidDictionary.Add(anchor, solid);
			}
		}
	}
}
