using App.Localization;
using App.Motion;
using App.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BranchData = App.Motion.TopoInterop.BranchData;

namespace TalvoVan.Topo
{
	/// <summary>
	/// An edge of the kinematic graph from its <see cref="Fletch"/> to its <see cref="Arrow"/>; its
	/// <see cref="Transformer"/> takes points of the arrow frame to the fletch frame. Wraps a native topo branch id.
	/// </summary>
	public class Branch : IGetTopoIndex
	{
		internal readonly TopoNodeRegistry Registry;
		private readonly long id;
		private ITransformer transformer;
		private bool transformerRead;

		internal Branch(TopoNodeRegistry registry, long id)
		{
			Registry = registry;
			this.id = id;
		}

		/// <summary>
		/// Joins <paramref name="fletch"/> to <paramref name="arrow"/> with <paramref name="transformer"/>.
		/// </summary>
		public Branch(Anchor fletch, Anchor arrow, ITransformer transformer = null)
		{
			BranchData[] records = TransformerCodec.ToRecords(transformer);
			id = TopoInterop.TopoBranchAttach(fletch.GetId(), arrow.GetId(), records, records.Length);
			if (id == 0) throw new InvalidOperationException($"Cannot attach a branch from [{fletch.Name}] to [{arrow.Name}].");
			Registry = TopoNodeRegistry.Union(fletch.Registry, arrow.Registry);
			Registry.AddBranch(this);
			Bind(transformer);
		}

		public static Branch Attach(Anchor fletch, Anchor arrow, ITransformer transformer = null) => new(fletch, arrow, transformer);

		/// <summary>
		/// The branch from <paramref name="fletch"/> to <paramref name="arrow"/>, or null.
		/// </summary>
		public static Branch Get(Anchor fletch, Anchor arrow) => fletch.Registry.GetBranch(TopoInterop.TopoBranchFind(fletch.GetId(), arrow.GetId()));

		public long GetId() => id;

		public long GetHandle() => id;

		public long GetNativeId() => id;

		public string Name
		{
			get => TopoInterop.ReadString((buffer, size) => TopoInterop.TopoBranchTryGetName(id, buffer, size));
			set => TopoInterop.TopoBranchTrySetName(id, value);
		}

		public Guid Guid
		{
			get { TopoInterop.TopoBranchTryGetGuid(id, out Guid guid); return guid; }
			set => TopoInterop.TopoBranchTrySetGuid(id, value);
		}

		public Anchor Fletch => TopoInterop.TopoBranchTryGetEnds(id, out long fletch, out _) != 0 ? Registry.GetAnchor(fletch) : null;

		public Anchor Arrow => TopoInterop.TopoBranchTryGetEnds(id, out _, out long arrow) != 0 ? Registry.GetAnchor(arrow) : null;

		/// <summary>
		/// An error term is a small correction of the machine (calibration); it may be disabled.
		/// </summary>
		public bool IsErrorTerm
		{
			get => TopoInterop.TopoBranchTryGetErrorTerm(id, out int value) != 0 && value != 0;
			set => TopoInterop.TopoBranchTrySetErrorTerm(id, value ? 1 : 0);
		}

		/// <summary>
		/// True once the branch is detached from its anchors.
		/// </summary>
		public bool IsBreak => TopoInterop.TopoBranchIsAlive(id) == 0;

		/// <summary>
		/// True when the graph no longer carries the managed transformer: the branch is detached,
		/// or it is an error term that <see cref="Asmb.DisableErrorTerms"/> has taken as no transform.
		/// </summary>
		public bool IsAbsorbed() => IsBreak || IsErrorTerm && Transformer is not NoTransform
			&& TopoInterop.ReadArray<BranchData>((buffer, size) => TopoInterop.TopoBranchGetTransformer(id, buffer, size)) is [{ SourceId: (int)TopoInterop.TopoStatus.Value1 }];

		/// <summary>
		/// The transformer from the arrow frame to the fletch frame. A change of the transformer object
		/// reaches the native graph through its link to this branch.
		/// </summary>
		public ITransformer Transformer
		{
			get
			{
				if (!transformerRead)
					Bind(TransformerCodec.Deserialize(TopoInterop.ReadArray<BranchData>((buffer, size) => TopoInterop.TopoBranchGetTransformer(id, buffer, size))));
				return transformer;
			}
			set
			{
				if (transformer != null) TransformerCodec.UnbindBranch(transformer, this);
				Bind(value);
				PushTransformer();
			}
		}

		private void Bind(ITransformer value)
		{
			transformer = value;
			transformerRead = true;
			if (value != null) TransformerCodec.BindBranch(value, this);
		}

		/// <summary>
		/// Sends the transformer to the native branch again.
		/// </summary>
		internal void PushTransformer()
		{
			BranchData[] records = TransformerCodec.ToRecords(transformer);
			TopoInterop.TopoBranchTrySetTransformer(id, records, records.Length);
		}

		internal void SetLink(TransformerLink link)
		{
			transformer = link.Transformer;
			transformerRead = true;
		}

		public void Detach()
		{
			TopoInterop.TopoBranchDetach(id);
			if (transformer != null) TransformerCodec.UnbindBranch(transformer, this);
		}

		/// <summary>
		/// Reads the native steps of <paramref name="branches"/> into <paramref name="steps"/>.
		/// </summary>
		public static void GetSteps(Branch[] branches, double[] steps)
		{
			TopoInterop.TopoGetSteps(branches.Select(b => b.id).ToArray(), steps, branches.Length);
			GC.KeepAlive(branches);
		}

		/// <summary>
		/// Sets the steps of <paramref name="branches"/> in one native call, and on their <paramref name="transformers"/>.
		/// </summary>
		public static void ApplyStep(Branch[] branches, ITransformer[] transformers, double[] steps)
		{
			TopoInterop.TopoSetSteps(branches.Select(b => b.id).ToArray(), steps, branches.Length);
			GC.KeepAlive(branches);
			for (int i = 0; i < transformers.Length; i++) TransformerCodec.SetStep(transformers[i], steps[i]);
		}

		public string ToLinkString() => $"[{Fletch?.Name}]->[{Arrow?.Name}]";

		public static string IndexXName => nameof(Branch);

		/// <summary>
		/// Reference to this branch by its <see cref="Guid"/>; the link goes along as a note.
		/// </summary>
		public XElement IndexXml => new(IndexXName, new XAttribute(nameof(Guid), Guid), new XAttribute(StringTable.MT(), Name ?? ToLinkString()));

		public static Branch GetByIndexXml(XElement src, Dictionary<Guid, Branch> guidToBrn)
			=> src?.Attribute(nameof(Guid)) is XAttribute a && guidToBrn.TryGetValue(Guid.Parse(a.Value), out Branch branch) ? branch : null;

		public override string ToString() => Name ?? ToLinkString();
	}
}
