/*
 * Represents a machine fixture as an assembly of anchors with solids hung at them, plus three
 * anchor slots: geometry, table mount and workpiece mount. Each slot must belong to the current
 * assembly. Instances come from CreateDefault, which builds a geometry anchor with two mounts on
 * identity branches, or from XML. XML either reads a full mechanism or wraps a single solid in the
 * default hierarchy. Solids hung at an anchor or read from XML are tracked as owned, so replacing
 * or disposing releases them. Display and bounds start from Root, while collision and the Solid
 * property use the geometry anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TalvoVan;
using TalvoVan.Topo;
using Hi.Common.XmlUtils;
using Hi.Common.PathUtils;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.NcMech.Solids;
using Hi.Collision;
using Hi.Disp;
using App.Localization;

namespace Hi.NcMech.Fixtures
{
    /// <summary>
    /// Machine-side carrier of a fixture.
    /// Fixture owns an Asmb / Anchor / Solid hierarchy and exposes its
    /// machine-side reference slots: the geometry anchor, the table mount and
    /// the workpiece mount.
    /// </summary>
    public class Fixture : IMechanism, ITopo, IGetAsmb, IGetTopoIndex, IGetAnchor, IGetAnchoredDisplayeeList, IGetAnchorToSolidDictionary, IDisplayee, IExpandToBox3d, IMakeXmlSource, IGetSolid, IDisposable, IAnchoredCollidableLeaf, IAnchoredCollidableNode, IAnchoredCollidableBased, ICollidable
    {
        /// <summary>
        /// Shared theme color for Fixture-side machine references.
        /// </summary>
        public static vec3d_t ThemeColor => themeColor;

        /// <summary>
        /// Display pushes this as an RGB offset, while the editor displayee pushes it as an
        /// absolute RGB color.
        /// </summary>
        private static readonly vec3d_t themeColor = new vec3d_t(0.35, 0.39, 0.47);

        public const string DefaultAsmbName = "Fixture";
        /// <summary>
        /// This is evaluated once at type initialization and serves as both the registration key
        /// and the written element name.
        /// </summary>
        public static string XName = StringTable.FixtureNameText();

        /// <summary>
        /// Solid and transformer generators are registered first because fixture XML nests both.
        /// TryAdd keeps any generator already registered under XName.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            Solid.Reg(factory);
            TransformerUtil.Reg(factory);
            factory.Generators.TryAdd(XName, (element, sourceDir, file, progress, args) => new Fixture(element, sourceDir, file, progress));
        }

        private Asmb asmb;

        public Asmb Asmb
        {
            get => asmb;
            private set => asmb = value;
        }

        private Anchor root;

        public Anchor Root
        {
            get => root;
            private set => root = value;
        }

        private Dictionary<Anchor, Solid> anchorToSolid;

        public Dictionary<Anchor, Solid> AnchorToSolid
        {
            get => anchorToSolid;
            private set => anchorToSolid = value;
        }

        private Anchor tableMount;

        /// <summary>
        /// Scene-side reference of the machining bed.
        /// </summary>
        public Anchor TableMount
        {
            get => tableMount;
            // Assigning an anchor outside Asmb throws ArgumentException, and assigning null clears
            // the slot.
            set => tableMount = this.ValidateSlot(value, StringTable.TableMountKey());
        }

        private Anchor workpieceMount;

        /// <summary>
        /// Scene-side reference of the workpiece carrier.
        /// </summary>
        public Anchor WorkpieceMount
        {
            get => workpieceMount;
            set => workpieceMount = this.ValidateSlot(value, StringTable.WorkpieceMountKey());
        }

        private Anchor geomAnchor;

        /// <summary>
        /// Anchor holding the geometry solid; the default hierarchy sets it to Root.
        /// </summary>
        public Anchor GeomAnchor
        {
            get => geomAnchor;
            set => geomAnchor = this.ValidateSlot(value, StringTable.GeomAnchorKey());
        }

        /// <summary>
        /// Shared validation for machine-side semantic slots.
        /// A non-null anchor must belong to the current Asmb.
        /// </summary>
        private Anchor ValidateSlot(Anchor anchor, string slotName)
        {
			// Null skips the check. A non-null anchor fails when Asmb is null or when the anchor
			// is not among Asmb's descendant anchors, which is a linear search.
			if (anchor != null)
				if (Asmb == null || !Asmb.DescendantAnchors().Contains(anchor))
					throw new ArgumentException($"{StringTable.SlotErrorText0()}{anchor.Name}{StringTable.SlotErrorText1()}{Asmb?.Name}{StringTable.SlotErrorText2()}{slotName}{StringTable.CachedText18()}", StringTable.AnchorParamName());

			return anchor;
        }

        /// <summary>
        /// These are the solids this fixture disposes when they are replaced in SetSolid or when
        /// the fixture itself is disposed. The HashSet makes re-adding the same solid a no-op.
        /// </summary>
        private readonly HashSet<Solid> ownedSolids = new HashSet<Solid>();

        /// <summary>
        /// Create an empty fixture with its own Asmb and root anchor.
        /// </summary>
        public Fixture()
        {
			// Only Asmb, Root and an empty map exist here. All three slots stay null until
			// BuildDefaultHierarchy or ReadMechanism runs.
			Asmb = new Asmb(StringTable.FixtureNameText());
			Root = new Anchor(Asmb, StringTable.CachedText166());
			AnchorToSolid = new Dictionary<Anchor, Solid>();
        }

        /// <summary>
        /// Build a plain Asmb / Anchor / Solid fixture carrier.
        /// </summary>
        public static Fixture CreateDefault()
        {
			var fixture = new Fixture();
			fixture.BuildDefaultHierarchy();
			// GeomAnchor equals Root at this point, so the empty solid is hung at the root.
			fixture.SetSolid(fixture.GeomAnchor, new Solid());

			return fixture;
        }

        private void BuildDefaultHierarchy()
        {
			// Root doubles as the geometry anchor. It must already be in Asmb, which it is from
			// the constructor, or the slot setter throws.
			Root.Name = StringTable.GeomAnchorKey();
			GeomAnchor = Root;

			// Each mount anchor is created inside Asmb before it is assigned, so ValidateSlot
			// finds it among the descendants.
			TableMount = new Anchor(Asmb, StringTable.TableMountKey());
			WorkpieceMount = new Anchor(Asmb, StringTable.WorkpieceMountKey());

			// NoTransform branches place both mounts at the geometry anchor's frame.
			// ReadSingleSolid may later swap in a transformer read from XML.
			Branch.Attach(GeomAnchor, TableMount, new NoTransform()).Name = StringTable.TableMountKey();
			Branch.Attach(GeomAnchor, WorkpieceMount, new NoTransform()).Name = StringTable.WorkpieceMountKey();
        }

        /// <summary>
        /// Hang a solid at a given anchor, replacing any solid currently held at
        /// that anchor.
        /// </summary>
        public void HangSolid(Anchor anchor, Solid solid)
        {
			// Unlike the Geom setter, this rejects null and throws rather than ignoring the call.
			if (anchor == null)
				throw new ArgumentNullException(StringTable.AnchorParamName());
			if (solid == null)
				throw new ArgumentNullException(StringTable.SolidParamName());
			this.SetSolid(anchor, solid);
        }

        private void SetSolid(Anchor anchor, Solid solid)
        {
			// The previous solid is disposed only if it differs from the new one and was owned.
			// Re-hanging the same solid therefore keeps it alive.
			if (AnchorToSolid.TryGetValue(anchor, out var previous))
				if (previous != null && previous != solid)
					if (ownedSolids.Remove(previous))
						previous.Dispose();

			AnchorToSolid[anchor] = solid;
			ownedSolids.Add(solid);
        }

        /// <summary>
        /// Adopt the current machine-side hierarchy file and interpret its
        /// semantic slots. Current support is plain Asmb/Anchor/Solid.
        /// </summary>
        public Fixture(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress)
            : this()
        {
			// Both read paths resolve nested resources against this directory.
			string resourceDir = PathUtil.ResolveSubDirectory(baseDirectory, relFile, StringTable.CachedText128());

			// An Asmb child element selects the full mechanism reader. Otherwise the element is
			// treated as a single solid.
			if (src.Element(Asmb.XName) != null)
			{
				this.ReadMechanism(src, resourceDir, progress);
				return;
			}

			this.ReadSingleSolid(src, resourceDir, progress);
        }

        private void ReadMechanism(XElement src, string resourceDir, IProgress<IMessage> progress)
        {
			// The asmb, root and map built by this() are replaced. Asmb must be assigned before
			// the slots, because their setters validate membership in it.
			MechanismXml.Read(src, resourceDir, progress, out var readAsmb, out var readRoot, out var readAnchorToSolid, out var anchorsById);
			Asmb = readAsmb;
			Root = readRoot;
			AnchorToSolid = readAnchorToSolid;
			foreach (var solid in readAnchorToSolid.Values)
				if (solid != null)
					ownedSolids.Add(solid);
			// The current key is tried first, then the legacy key. If both are absent the slot
			// stays null.
			TableMount = MechanismXml.ReadAnchorReference(src, StringTable.TableMountKey(), anchorsById) ??
			             MechanismXml.ReadAnchorReference(src, StringTable.TableMountLegacyKey(), anchorsById);
			WorkpieceMount = MechanismXml.ReadAnchorReference(src, StringTable.WorkpieceMountKey(), anchorsById) ??
			                 MechanismXml.ReadAnchorReference(src, StringTable.WorkpieceMountLegacyKey(), anchorsById);
			// If this reference is missing, GeomAnchor is null. Solid then returns null, and
			// assignments to Geom are ignored.
			GeomAnchor = MechanismXml.ReadAnchorReference(src, StringTable.GeomAnchorKey(), anchorsById);
        }

        private void ReadSingleSolid(XElement src, string resourceDir, IProgress<IMessage> progress)
        {
			this.BuildDefaultHierarchy();

			// A missing or ungenerated Solid element falls back to an empty Solid, so the geometry
			// anchor always holds a solid.
			var solid = XFactory.Gen<Solid>(src.Element(Solid.XName), resourceDir, progress) ?? new Solid();
			this.SetSolid(GeomAnchor, solid);

			// Transformer elements are optional. When one is absent, the branch keeps the
			// NoTransform set in BuildDefaultHierarchy.
			var tableElement = src.Element(StringTable.TableMountTransformerKey());
			if (tableElement != null) Branch.Get(GeomAnchor, TableMount).Transformer = XFactory.GenByChild<ITransformer>(tableElement, resourceDir, progress);

			// Three element names are tried in order, and the first present wins.
			var workpieceElement = src.Element(StringTable.WorkpieceMountTransformerKey()) ?? src.Element(StringTable.WorkpieceMountTransformerAltKey()) ?? src.Element(StringTable.WorkpieceMountTransformerAltKey2());
			if (workpieceElement != null) Branch.Get(GeomAnchor, WorkpieceMount).Transformer = XFactory.GenByChild<ITransformer>(workpieceElement, resourceDir, progress);
        }

        /// <summary>
        /// Slot references are written only under the current keys. A file read through a legacy
        /// key is therefore saved under the current one.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
			string resourceDir = PathUtil.GetResourceDirectory(baseDirectory, relFile, StringTable.CachedText128());
			var element = new XElement(XName);

			MechanismXml.Write(element, this, resourceDir, exhibitionOnly);
			MechanismXml.WriteAnchorReference(element, StringTable.TableMountKey(), TableMount, false);
			MechanismXml.WriteAnchorReference(element, StringTable.WorkpieceMountKey(), WorkpieceMount, false);
			MechanismXml.WriteAnchorReference(element, StringTable.GeomAnchorKey(), GeomAnchor, false);

			return element;
        }

        public Asmb GetAsmb() => Asmb;

        public Anchor GetAnchor() => Root;

        public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() =>
            AnchorToSolid;

        /// <summary>
        /// Anchors mapped to null solids are dropped, so display and bounds skip them.
        /// </summary>
        public List<IAnchoredDisplayee> GetAnchoredDisplayeeList() =>
            AnchorToSolid
                .Where(d => d.Value != null)
                .Select(d => (IAnchoredDisplayee)new AnchoredDisplayee(d.Key, d.Value))
                .ToList();

        public void Display(Bind bind)
        {
			// This push is paired with the PopColor below, so the offset applies only to this
			// fixture's drawing.
			bind.PushColorByRgbOffset(ThemeColor);
			Asmb.Display(bind, Root, GetAnchoredDisplayeeList().ToArray());
			bind.PopColor();
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
			Asmb.ExpandToBox3d(ref dst, Root, GetAnchoredDisplayeeList().ToArray());
        }

        public Solid Solid =>
            GeomAnchor != null && AnchorToSolid.TryGetValue(GeomAnchor, out var solid) ? solid : null;

        public IGetStl Geom
        {
            get => Solid?.Geom;
            // With no geometry anchor, the value is ignored. An existing solid gets its Geom
            // replaced. Otherwise a non-null value creates and hangs a new owned solid, and null
            // does nothing.
            set
            {
				var anchor = GeomAnchor;
				if (anchor is null) return;
				if (Solid is { } solid) solid.Geom = value;
				else if (value != null) this.SetSolid(anchor, new Solid(value));
            }
        }

        public void ClearGeomCache() => Solid?.ClearCache();

        public Solid GetSolid() => Solid;

        public string CollidableName => StringTable.FixtureNameText();
        /// <summary>
        /// Collision is anchored at the geometry anchor, not at Root.
        /// </summary>
        public Anchor GetCollidableAnchor() => GeomAnchor;
        public IAnchoredCollidableNode GetAnchoredCollidableNode() => this;
        public ICollidee GetCollidee() => Solid?.GetCollidee();

        private bool IsOwned(Solid solid) => solid != null && ownedSolids.Contains(solid);

        /// <summary>
        /// Only owned solids still present in the map are disposed. Replaced ones were already
        /// disposed in SetSolid, and the disposed flag makes repeated calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
			if (disposed) return;

			if (disposing)
				foreach (var solid in AnchorToSolid.Values.Where(this.IsOwned).ToList())
					solid.Dispose();

			disposed = true;
        }

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

        private bool disposed;

    }
}
