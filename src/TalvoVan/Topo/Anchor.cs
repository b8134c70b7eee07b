using App.Localization;
using App.Motion;
using Hi.Disp;
using Hi.Geom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// A node of the kinematic graph: a coordinate frame that <see cref="Branch"/>es connect.
	/// Wraps a native topo anchor id.
	/// </summary>
	public class Anchor : IAnchoredDisplayee, IGetAnchor, IGetTopoIndex
	{
		internal readonly TopoNodeRegistry Registry;
		private readonly long id;

		internal Anchor(TopoNodeRegistry registry, long id)
		{
			Registry = registry;
			this.id = id;
		}

		/// <summary>
		/// Creates an anchor named <paramref name="name"/> in <paramref name="asmb"/> (which may be null).
		/// </summary>
		public Anchor(Asmb asmb, string name)
		{
			id = TopoInterop.TopoAnchorNew(name);
			Registry = asmb?.Registry ?? new TopoNodeRegistry();
			Registry.AddAnchor(this);
			if (asmb != null) TopoInterop.TopoAsmbAddAnchor(asmb.GetId(), id);
		}

		public long GetId() => id;

		public long GetHandle() => id;

		public long GetNativeId() => id;

		public string Name
		{
			get => TopoInterop.ReadString((buffer, size) => TopoInterop.TopoAnchorGetName(id, buffer, size));
			set => TopoInterop.TopoAnchorSetName(id, value);
		}

		public Guid Guid
		{
			get { TopoInterop.TopoAnchorGetGuid(id, out Guid guid); return guid; }
			set => TopoInterop.TopoAnchorSetGuid(id, value);
		}

		/// <summary>
		/// The <see cref="Asmb"/> that holds the anchor, or null.
		/// </summary>
		public Asmb Parent => Registry.GetAsmb(TopoInterop.TopoAnchorGetParent(id));

		/// <summary>
		/// Branches whose fletch is this anchor, by their arrow.
		/// </summary>
		public Dictionary<Anchor, Branch> BranchMap => ReadMap((buffer, size) => TopoInterop.TopoAnchorGetBranchMap(id, buffer, size));

		/// <summary>
		/// Branches whose arrow is this anchor, by their fletch.
		/// </summary>
		public Dictionary<Anchor, Branch> BranchMapInv => ReadMap((buffer, size) => TopoInterop.TopoAnchorGetBranchMapInv(id, buffer, size));

		private Dictionary<Anchor, Branch> ReadMap(TopoInterop.GenericArrayFiller<TopoInterop.IdPair> filler)
			=> TopoInterop.ReadArray(filler).ToDictionary(p => Registry.GetAnchor(p.AnchorId), p => Registry.GetBranch(p.BranchId));

		/// <summary>
		/// Anchors joined to this one by a branch.
		/// </summary>
		public IEnumerable<Anchor> NeighborAnchors()
			=> TopoInterop.ReadLongArray((buffer, size) => TopoInterop.TopoAnchorNeighborAnchors(id, buffer, size)).Select(Registry.GetAnchor);

		/// <summary>
		/// Pose of <paramref name="dst"/> in this anchor's frame: the matrix takes points of <paramref name="dst"/> to this frame.
		/// False when no branch path joins the two.
		/// </summary>
		public bool TryGetMat4d(Anchor dst, out mat4d_t mat)
		{
			bool ok = TopoInterop.TopoAnchorTryGetMat4d(dst.id, id, out mat) != 0;
			GC.KeepAlive(dst);
			return ok;
		}

		public static string IndexXName => nameof(Anchor);

		/// <summary>
		/// Reference to this anchor by its <see cref="Guid"/>; the name goes along as a note.
		/// </summary>
		public XElement IndexXml => new(IndexXName, new XAttribute(nameof(Guid), Guid), Name is string name ? new XAttribute(StringTable.MT(), name) : null);

		public static Anchor GetByIndexXml(XElement src, Dictionary<Guid, Anchor> guidToAnc)
			=> src?.Attribute(nameof(Guid)) is XAttribute a && guidToAnc.TryGetValue(Guid.Parse(a.Value), out Anchor anchor) ? anchor : null;

		public Anchor GetAnchor() => this;

		/// <summary>
		/// Draws the anchor frame where the model matrix stands.
		/// </summary>
		public void Display(Bind bind) => DispUtil.Display(this, bind, mat4d_t.Idt);

		public override string ToString() => Name;
	}
}
