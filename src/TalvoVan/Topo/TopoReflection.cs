using App.Motion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// A copy of an asmb tree with its anchors and branches, and the maps from the source nodes to their copies.
	/// The copy is independent: moving or changing it leaves the source as it is.
	/// </summary>
	public class TopoReflection
	{
		/// <summary>
		/// The source host asmb (A) and its copy (B).
		/// </summary>
		public (Asmb A, Asmb B) HostAsmbTwins { get; }

		public Dictionary<Anchor, Anchor> AnchorMap { get; }

		public Dictionary<Branch, Branch> BranchMap { get; }

		/// <summary>
		/// The transformer of each source branch to the transformer of its copy.
		/// </summary>
		public Dictionary<ITransformer, ITransformer> TransformerMap { get; }

		/// <param name="asmb">The asmb to copy.</param>
		/// <param name="fromHost">Copies the top ancestor of <paramref name="asmb"/> instead.</param>
		public TopoReflection(Asmb asmb, bool fromHost = false)
		{
			while (fromHost && asmb.Parent is Asmb parent) asmb = parent;
			nint map = TopoInterop.TopoAsmbCloneSubtree(asmb.GetId());
			if (map == 0) throw new InvalidOperationException($"Cannot copy the asmb [{asmb.Name}].");
			try
			{
				TopoNodeRegistry registry = new();
				long cloneId = TopoInterop.TopoCloneMapRootDst(map);
				registry.AddAsmbId(cloneId);
				HostAsmbTwins = (asmb, registry.GetAsmb(cloneId));
				TopoInterop.IdPair[] Pairs(int kind) => TopoInterop.ReadArray<TopoInterop.IdPair>((buffer, size) => TopoInterop.TopoCloneMapGet(map, kind, buffer, size));
				AnchorMap = Pairs(1).ToDictionary(p => asmb.Registry.GetAnchor(p.AnchorId), p => registry.GetAnchor(p.BranchId));
				BranchMap = Pairs(2).ToDictionary(p => asmb.Registry.GetBranch(p.AnchorId), p => registry.GetBranch(p.BranchId));
				TransformerMap = [];
				foreach (var kv in BranchMap)
					if (kv.Key.Transformer is ITransformer source && kv.Value.Transformer is ITransformer copy) TransformerMap.TryAdd(source, copy);
			}
			finally { TopoInterop.TopoCloneMapDelete(map); }
		}
	}
}
