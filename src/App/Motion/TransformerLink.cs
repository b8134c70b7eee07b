namespace App.Motion {
	internal sealed class TransformerLink {

		private readonly TalvoVan.Topo.ITransformer transformer;
		private TalvoVan.Topo.Branch branch;
		private TransformerLink next;

		internal TalvoVan.Topo.ITransformer Transformer { get { return transformer; } }
		internal TalvoVan.Topo.Branch BranchRef { get { return branch; } }
		internal TransformerLink NextLinkRef { get { return next; } }
		internal void SetNextLink(TransformerLink link) { next = link; }

		// Private: created through GetOrCreate so that concurrent first reads can't
		// install two different records.
		private TransformerLink(TalvoVan.Topo.ITransformer owner) {
			transformer = owner;
		}

		internal void SetBranch(TalvoVan.Topo.Branch target) {
			branch = target ?? throw new System.ArgumentNullException(App.Localization.StringTable.BranchParamName());
		}

		// Compare-exchange: the branch is cleared only while it is still the given one,
		// so a concurrent attach of another branch is not undone.
		internal void ClearBranchIf(TalvoVan.Topo.Branch expected) {
			System.Threading.Interlocked.CompareExchange(ref branch, null, expected);
		}

		internal static TransformerLink GetOrCreate(ref TransformerLink slot, TalvoVan.Topo.ITransformer owner) {
			TransformerLink current = slot;
			if (current != null) { return current; }
			return System.Threading.Interlocked.CompareExchange(ref slot, new TransformerLink(owner), null) ?? slot;
		}

		internal static TransformerLink LinkOf(TalvoVan.Topo.ITransformer owner) { return (owner as IValueSource)?.GetValue(); }

		// Sets the next link on the transformer's record, if it has one.
		internal static void Attach(TalvoVan.Topo.ITransformer owner, TransformerLink nextLink) {
			TransformerLink link = LinkOf(owner);
			link?.SetNextLink(nextLink);
		}

		internal static void Detach(TalvoVan.Topo.ITransformer owner, TransformerLink nextLink) {
			TransformerLink link = LinkOf(owner);
			if (link != null && ReferenceEquals(link.NextLinkRef, nextLink)) { link.SetNextLink(null); }
		}

		// Walk the chain and hand each link to its branch.
		internal void PropagateBranches() {
			for (TransformerLink link = this; link != null; link = link.NextLinkRef) { link.BranchRef?.SetLink(link); }
		}
	}
}
