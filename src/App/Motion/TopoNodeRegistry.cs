/*
 * Keeps a cache from native topology handles to managed Asmb, Anchor and Branch wrappers, so that
 * looking up a live handle returns the same object each time. Registries that come to share nodes
 * are merged with union-find: Union points one root at the other and moves its tables across, and
 * every other member forwards to the current root through FindRoot. All registries share one
 * static lock, so lookups and merges are serialized. The weak tables are swept as they grow. When
 * a root registry is finalized, it passes each asmb and anchor id it still holds to the native
 * delete calls.
 */
namespace App.Motion {
	internal sealed class TopoNodeRegistry {
		private static readonly object syncRoot = new object();
		private const int SweepFloor = 64;

		// Union-find parent; null exactly when this registry is a root.
		private TopoNodeRegistry parent;

		/// <summary>
		/// Because every registry uses this single lock, Union can repoint one root and move its
		/// tables under one lock without ever holding two.
		/// </summary>
		internal static object SyncRoot {
			get { return syncRoot; }
		}

		internal TopoNodeRegistry() {
		}

		#region id

		/// <summary>
		/// Owned ids are kept apart from the weak tables: sweeping can drop a table entry, and
		/// AddAsmbId can record an id that has no wrapper, yet the finalizer still needs every id.
		/// </summary>
		private readonly System.Collections.Generic.HashSet<long> asmbIds = new System.Collections.Generic.HashSet<long>();
		private readonly System.Collections.Generic.HashSet<long> anchorIds = new System.Collections.Generic.HashSet<long>();

		#endregion
		#region identity table

		/// <summary>
		/// Weak references let a wrapper be collected while its handle stays cached; GetAsmb then
		/// builds a fresh wrapper for that id.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<long, System.WeakReference<TalvoVan.Topo.Asmb>> asmbs = new System.Collections.Generic.Dictionary<long, System.WeakReference<TalvoVan.Topo.Asmb>>();
		private readonly System.Collections.Generic.Dictionary<long, System.WeakReference<TalvoVan.Topo.Anchor>> anchors = new System.Collections.Generic.Dictionary<long, System.WeakReference<TalvoVan.Topo.Anchor>>();
		private readonly System.Collections.Generic.Dictionary<long, System.WeakReference<TalvoVan.Topo.Branch>> branches = new System.Collections.Generic.Dictionary<long, System.WeakReference<TalvoVan.Topo.Branch>>();
		private int asmbSweepAt = SweepFloor;          // sweep threshold, starts at SweepFloor
		private int anchorSweepAt = SweepFloor;
		private int branchSweepAt = SweepFloor;

		// Drop dead weak refs once the dictionary has grown past its threshold; the next
		// threshold is 2x the remaining count (never below SweepFloor). A lookup that hits
		// a dead slot overwrites it, so this only reclaims dead entries nothing looks up again.
		private static void Sweep<T>(System.Collections.Generic.Dictionary<long, System.WeakReference<T>> table, ref int threshold) where T : class {
			// Below the threshold nothing is scanned, so the cost of a sweep is spread over many
			// inserts.
			if (table.Count <= threshold) { return; }
			System.Collections.Generic.List<long> dead = null;
			foreach (System.Collections.Generic.KeyValuePair<long, System.WeakReference<T>> entry in table) {
				if (!entry.Value.TryGetTarget(out _)) { (dead ??= new()).Add(entry.Key); }
			}
			if (dead != null) { foreach (long key in dead) { table.Remove(key); } }
			// Example: 65 entries against threshold 64 triggers a scan; 40 survivors set the next
			// threshold to 80, and 10 survivors set it to 64.
			threshold = System.Math.Max(SweepFloor, table.Count * 2);
		}

		#endregion

		// A root registry releases the native asmbs and anchors it still owns.
		~TopoNodeRegistry() {
			// A merged registry has already handed its id sets to its root, so only the root
			// releases them.
			if (parent != null) { return; }
			foreach (long asmbId in asmbIds) { TopoInterop.TopoAsmbTryDeleteSubtree(asmbId); }
			foreach (long anchorId in anchorIds) { TopoInterop.TopoAnchorTryDelete(anchorId); }
		}

		internal TopoNodeRegistry Root {
			// FindRoot rewrites parent links, so even this read takes the lock.
			get { lock (syncRoot) { return FindRoot(); } }
		}

		/// <summary>
		/// Caller must hold syncRoot. The first pass finds the root and the second points every
		/// node on the path straight at it. Example: with A→B→C, FindRoot from A leaves both A and
		/// B pointing at C.
		/// </summary>
		private TopoNodeRegistry FindRoot() {
			TopoNodeRegistry root = this;
			while (root.parent != null) { root = root.parent; }
			{
				TopoNodeRegistry node = this, nextNode;
				while (!ReferenceEquals(node, root)) { nextNode = node.parent; node.parent = root; node = nextNode; }
			}
			return root;
		}

		private int EntryCount {
			// Used only by Union to choose which root survives.
			get { return asmbs.Count + anchors.Count + branches.Count; }
		}

		internal static TopoNodeRegistry Union(TopoNodeRegistry first, TopoNodeRegistry second) {
			lock (syncRoot) {
				TopoNodeRegistry firstRoot = first.FindRoot(), secondRoot = second.FindRoot();
				// Already in one set: nothing to move.
				if (ReferenceEquals(firstRoot, secondRoot)) { return firstRoot; }
				// Merge the smaller identity table into the larger one, which stays the root.
				TopoNodeRegistry target = firstRoot.EntryCount >= secondRoot.EntryCount ? firstRoot : secondRoot;
				// On a tie, first's root stays the root.
				TopoNodeRegistry source = ReferenceEquals(target, firstRoot) ? secondRoot : firstRoot;
				// From here on, FindRoot from any member of source's set reaches target.
				source.parent = target;
				target.asmbIds.UnionWith(source.asmbIds);
				source.asmbIds.Clear();
				target.anchorIds.UnionWith(source.anchorIds);
				source.anchorIds.Clear();
				// If both tables hold the same handle, the indexer assignment lets the source's
				// entry replace the target's.
				foreach (System.Collections.Generic.KeyValuePair<long, System.WeakReference<TalvoVan.Topo.Asmb>> asmbEntry in source.asmbs) { target.asmbs[asmbEntry.Key] = asmbEntry.Value; }
				source.asmbs.Clear();
				foreach (System.Collections.Generic.KeyValuePair<long, System.WeakReference<TalvoVan.Topo.Anchor>> anchorEntry in source.anchors) { target.anchors[anchorEntry.Key] = anchorEntry.Value; }
				source.anchors.Clear();
				foreach (System.Collections.Generic.KeyValuePair<long, System.WeakReference<TalvoVan.Topo.Branch>> branchEntry in source.branches) { target.branches[branchEntry.Key] = branchEntry.Value; }
				source.branches.Clear();
				// The merged tables can exceed the target's thresholds, so each one is checked
				// here.
				Sweep(target.asmbs, ref target.asmbSweepAt); Sweep(target.anchors, ref target.anchorSweepAt); Sweep(target.branches, ref target.branchSweepAt);
				return target;
			}
		}

		internal void AddAsmb(TalvoVan.Topo.Asmb asmb) {
			// Keyed by the wrapper's handle on the current root. Adding the same handle again
			// replaces the cached wrapper, and the id set ignores the duplicate id.
			lock (syncRoot) { TopoNodeRegistry root = FindRoot(); root.asmbs[asmb.GetHandle()] = new System.WeakReference<TalvoVan.Topo.Asmb>(asmb); root.asmbIds.Add(asmb.GetHandle()); Sweep(root.asmbs, ref root.asmbSweepAt); }
		}

		internal void AddAnchor(TalvoVan.Topo.Anchor anchor) {
			lock (syncRoot) { TopoNodeRegistry root = FindRoot(); root.anchors[anchor.GetHandle()] = new System.WeakReference<TalvoVan.Topo.Anchor>(anchor); root.anchorIds.Add(anchor.GetHandle()); Sweep(root.anchors, ref root.anchorSweepAt); }
		}

		internal void AddBranch(TalvoVan.Topo.Branch branch) {
			// Branches get no id set, so the finalizer releases nothing for them.
			lock (syncRoot) { TopoNodeRegistry root = FindRoot(); root.branches[branch.GetHandle()] = new System.WeakReference<TalvoVan.Topo.Branch>(branch); Sweep(root.branches, ref root.branchSweepAt); }
		}

		// Asmb and anchor id sets, kept on the root.
		internal void AddAsmbId(long id) {
			// Ids always go to the current root, never to this instance if it has been merged.
			lock (syncRoot) { FindRoot().asmbIds.Add(id); }
		}

		internal void RemoveAsmbId(long id) {
			lock (syncRoot) { FindRoot().asmbIds.Remove(id); }
		}

		internal void AddAnchorId(long id) {
			lock (syncRoot) { FindRoot().anchorIds.Add(id); }
		}

		internal void RemoveAnchorId(long id) {
			lock (syncRoot) { FindRoot().anchorIds.Remove(id); }
		}

		internal TalvoVan.Topo.Asmb GetAsmb(long id) {
			// An id of zero returns null without taking the lock or creating a wrapper.
			if (id == 0) { return null; }
			lock (syncRoot) {
				TopoNodeRegistry root = FindRoot();
				// Hit only while the cached wrapper is still alive. A dead entry falls through and
				// is overwritten below.
				if (root.asmbs.TryGetValue(id, out System.WeakReference<TalvoVan.Topo.Asmb> reference) && reference.TryGetTarget(out TalvoVan.Topo.Asmb asmb)) { return asmb; }
				// Not cached or already collected: wrap the id in a new object.
				asmb = new TalvoVan.Topo.Asmb(root, id);
				// Only the identity table is written here; the id set is left as it is.
				root.asmbs[id] = new System.WeakReference<TalvoVan.Topo.Asmb>(asmb);
				Sweep(root.asmbs, ref root.asmbSweepAt);
				return asmb;
			}
		}

		internal TalvoVan.Topo.Anchor GetAnchor(long id) {
			if (id == 0) { return null; }
			lock (syncRoot) {
				TopoNodeRegistry root = FindRoot();
				// Same hit-or-wrap steps as GetAsmb, here for anchors.
				if (root.anchors.TryGetValue(id, out System.WeakReference<TalvoVan.Topo.Anchor> reference) && reference.TryGetTarget(out TalvoVan.Topo.Anchor anchor)) { return anchor; }
				anchor = new TalvoVan.Topo.Anchor(root, id);
				root.anchors[id] = new System.WeakReference<TalvoVan.Topo.Anchor>(anchor);
				Sweep(root.anchors, ref root.anchorSweepAt);
				return anchor;
			}
		}

		internal TalvoVan.Topo.Branch GetBranch(long id) {
			if (id == 0) { return null; }
			lock (syncRoot) {
				TopoNodeRegistry root = FindRoot();
				// Same hit-or-wrap steps as GetAsmb, here for branches.
				if (root.branches.TryGetValue(id, out System.WeakReference<TalvoVan.Topo.Branch> reference) && reference.TryGetTarget(out TalvoVan.Topo.Branch branch)) { return branch; }
				branch = new TalvoVan.Topo.Branch(root, id);
				root.branches[id] = new System.WeakReference<TalvoVan.Topo.Branch>(branch);
				Sweep(root.branches, ref root.branchSweepAt);
				return branch;
			}
		}

	}
}
