using App.Motion;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.NcMech.Solids;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// An assembly of the kinematic graph: holds anchors and child assemblies; the branches between
	/// its anchors give the pose of each anchor. Wraps a native topo asmb id.
	/// </summary>
	public class Asmb : IGetTopoIndex
	{
		internal readonly TopoNodeRegistry Registry;
		private readonly long id;

		internal Asmb(TopoNodeRegistry registry, long id)
		{
			Registry = registry;
			this.id = id;
		}

		public Asmb() : this(null) { }

		public Asmb(string name)
		{
			id = TopoInterop.TopoAsmbNew(name);
			Registry = new TopoNodeRegistry();
			Registry.AddAsmb(this);
		}

		public long GetId() => id;

		public long GetHandle() => id;

		public long GetNativeId() => id;

		public string Name
		{
			get => TopoInterop.ReadString((buffer, size) => TopoInterop.TopoAsmbGetName(id, buffer, size));
			set => TopoInterop.TopoAsmbSetName(id, value);
		}

		public Guid Guid
		{
			get { TopoInterop.TopoAsmbGetGuid(id, out Guid guid); return guid; }
			set => TopoInterop.TopoAsmbSetGuid(id, value);
		}

		public Asmb Parent => Registry.GetAsmb(TopoInterop.TopoAsmbGetParent(id));

		/// <summary>
		/// Adds <paramref name="child"/> (taken from its former parent) under this asmb.
		/// </summary>
		public void Add(Asmb child)
		{
			TopoInterop.TopoAsmbAddAsmb(id, child.id);
			TopoNodeRegistry.Union(Registry, child.Registry);
		}

		public void Remove(Asmb child) => TopoInterop.TopoAsmbRemoveAsmb(id, child.id);

		/// <summary>
		/// The anchors held by this asmb itself.
		/// </summary>
		public HashSet<Anchor> ChildAncs => [.. Anchors((buffer, size) => TopoInterop.TopoAsmbGetChildAncs(id, buffer, size))];

		private IEnumerable<Asmb> ChildAsmbs() => TopoInterop.ReadLongArray((buffer, size) => TopoInterop.TopoAsmbGetChildAsmbs(id, buffer, size)).Select(Registry.GetAsmb);

		/// <summary>
		/// The anchors of this asmb and of its descendant asmbs.
		/// </summary>
		public IEnumerable<Anchor> DescendantAnchors() => Anchors((buffer, size) => TopoInterop.TopoAsmbDescendantAnchors(id, buffer, size));

		/// <summary>
		/// The branches whose both ends are descendant anchors of this asmb.
		/// </summary>
		public IEnumerable<Branch> InnerBranches()
			=> TopoInterop.ReadLongArray((buffer, size) => TopoInterop.TopoAsmbInnerBranches(id, buffer, size)).Select(Registry.GetBranch);

		private List<Anchor> Anchors(TopoInterop.LongArrayFiller filler) => [.. TopoInterop.ReadLongArray(filler).Select(Registry.GetAnchor)];

		/// <summary>
		/// The anchors on the branch path from <paramref name="from"/> to <paramref name="to"/>, both included; empty when there is none.
		/// </summary>
		public List<Anchor> GetAnchorChain(Anchor from, Anchor to)
			=> Anchors((buffer, size) => TopoInterop.TopoAsmbGetAnchorChain(id, from.GetId(), to.GetId(), buffer, size));

		/// <summary>
		/// The branches on the path from <paramref name="from"/> to <paramref name="to"/>, each with whether it is passed from fletch to arrow.
		/// </summary>
		public List<DirectionBranchPack> GetBranchChain(Anchor from, Anchor to)
			=> [.. TopoInterop.ReadArray<TopoInterop.ChainEntry>((buffer, size) => TopoInterop.TopoAsmbGetBranchChain(id, from.GetId(), to.GetId(), buffer, size))
				.Select(e => new DirectionBranchPack(e.Depth != 0, Registry.GetBranch(e.AnchorId)))];

		/// <summary>
		/// Path of names from this asmb down to <paramref name="anchor"/>, or null.
		/// </summary>
		public string GetPath(Anchor anchor) => TopoInterop.ReadString((buffer, size) => TopoInterop.TopoAsmbGetAnchorPath(id, anchor.GetId(), buffer, size));

		/// <summary>
		/// Pose of <paramref name="to"/> in the frame of <paramref name="from"/> through the branches of this asmb.
		/// </summary>
		public bool TryGetMat4d(Anchor from, Anchor to, out mat4d_t mat)
		{
			if (from == null || to == null) { mat = mat4d_t.Idt; return false; }
			bool ok = TopoInterop.TopoAsmbTryGetMat4d(id, to.GetId(), from.GetId(), out mat) != 0;
			GC.KeepAlive(from); GC.KeepAlive(to);
			return ok;
		}

		/// <summary>
		/// Pose in the frame of <paramref name="root"/> of every anchor of this asmb that a branch path joins to it.
		/// </summary>
		public Dictionary<Anchor, mat4d_t> GetMat4dMap(Anchor root)
			=> TopoInterop.ReadArray<TopoInterop.Mat4dEntry>((buffer, size) => TopoInterop.TopoAsmbGetMat4dMap(id, root.GetId(), null, 0, buffer, size))
				.ToDictionary(e => Registry.GetAnchor(e.BranchId), e => e.Matrix);

		/// <summary>
		/// Makes every error-term branch act as no transform.
		/// </summary>
		public void DisableErrorTerms() => TopoInterop.ReadLongArray((buffer, size) => TopoInterop.TopoAsmbTakeErrorTermsAsNoTransform(id, buffer, size));

		public List<IAnchoredDisplayee> GetAnchoredDisplayeeList(Dictionary<Anchor, Solid> anchorToSolid)
			=> [.. anchorToSolid.Where(kv => kv.Value != null).Select(kv => (IAnchoredDisplayee)new AnchoredDisplayee(kv.Key, kv.Value))];

		public void Display(Bind bind, Anchor root, IAnchoredDisplayee[] displayees)
		{
			if (root == null || displayees == null) return;
			var matMap = GetMat4dMap(root);
			foreach (var displayee in displayees) displayee?.Display(bind, matMap);
		}

		public void ExpandToBox3d(ref box3d_t dst, Anchor root, IAnchoredDisplayee[] displayees)
		{
			if (root == null || displayees == null) return;
			var matMap = GetMat4dMap(root);
			foreach (var displayee in displayees) displayee?.ExpandToBox3d(ref dst, matMap);
		}

		#region XML
		public static string XName => nameof(Asmb);

		/// <summary>
		/// The asmb tree with its anchors; the branches inside it are written at the top with their transformers.
		/// </summary>
		public XElement ToXElement(string baseDirectory)
		{
			XElement dst = ToTreeXElement();
			foreach (Branch branch in InnerBranches())
			{
				dst.Add(new XElement(nameof(Branch), new XAttribute(nameof(Guid), branch.Guid), NameAttribute(branch.Name),
					new XAttribute(nameof(Branch.Fletch), branch.Fletch.Guid), new XAttribute(nameof(Branch.Arrow), branch.Arrow.Guid),
					new XAttribute(nameof(Branch.IsErrorTerm), branch.IsErrorTerm),
					branch.Transformer?.MakeXmlSource(baseDirectory, null, false)));
			}
			return dst;
		}

		private XElement ToTreeXElement()
			=> new(XName, new XAttribute(nameof(Guid), Guid), NameAttribute(Name),
				ChildAncs.Select(a => new XElement(nameof(Anchor), new XAttribute(nameof(Guid), a.Guid), NameAttribute(a.Name))),
				ChildAsmbs().Select(a => a.ToTreeXElement()));

		private static XAttribute NameAttribute(string name) => name == null ? null : new XAttribute(nameof(Name), name);

		/// <summary>
		/// Builds the asmb written by <see cref="ToXElement"/> under <paramref name="parent"/> (which may be null),
		/// and records its anchors and branches by their GUID.
		/// </summary>
		public static Asmb CallAsmb(XElement src, string baseDirectory, Asmb parent,
			Dictionary<Guid, Anchor> guidToAnc, Dictionary<Guid, Branch> guidToBrn, IProgress<IMessage> progress)
		{
			Asmb asmb = new(src.Attribute(nameof(Name))?.Value) { Guid = Guid.Parse(src.Attribute(nameof(Guid)).Value) };
			parent?.Add(asmb);
			foreach (XElement e in src.Elements(nameof(Anchor)))
				guidToAnc[Guid.Parse(e.Attribute(nameof(Guid)).Value)] = new Anchor(asmb, e.Attribute(nameof(Name))?.Value) { Guid = Guid.Parse(e.Attribute(nameof(Guid)).Value) };
			foreach (XElement e in src.Elements(XName))
				CallAsmb(e, baseDirectory, asmb, guidToAnc, guidToBrn, progress);
			foreach (XElement e in src.Elements(nameof(Branch)))
			{
				Branch branch = Branch.Attach(guidToAnc[Guid.Parse(e.Attribute(nameof(Branch.Fletch)).Value)], guidToAnc[Guid.Parse(e.Attribute(nameof(Branch.Arrow)).Value)],
					e.HasElements ? XFactory.Gen<ITransformer>(e.Elements().First(), baseDirectory, progress) : null);
				branch.Guid = Guid.Parse(e.Attribute(nameof(Guid)).Value);
				branch.Name = e.Attribute(nameof(Name))?.Value;
				branch.IsErrorTerm = XmlConvert.ToBoolean(e.Attribute(nameof(Branch.IsErrorTerm)).Value);
				guidToBrn[branch.Guid] = branch;
			}
			return asmb;
		}
		#endregion

		public override string ToString() => Name;
	}
}
