/*
 * Models a cutting-tool holder whose shape comes from an arbitrary STL-based geometry held inside
 * a Solid, and places it in a small assembly of three anchors. The geometry anchor is the start of
 * two branches, each beginning as a static translation, that lead to the spindle mount and the
 * cutter mount; the public transformer properties read and replace those branch transformers.
 * Instances are built empty, from a geometry, or from XML through the generator registered by Reg,
 * and MakeXmlSource writes the matching XML. The holder owns its Solid: a change of polar
 * resolution rebuilds and disposes it, and Dispose releases it.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using Hi.Collision;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Resolution;
using TalvoVan.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Holders
{
    /// <summary>
    /// 任意形状の刃物ホルダーです。
    /// </summary>
    [DisplayName("Freeform Holder")]
    public class FreeformHolder
        : IHolder
    {
        /// <summary>
        /// 任意を要素の生成元に登録します。
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            // With no factory given, registration goes to the shared default factory.
            if (factory == null)
            {
                factory = XFactory.Default;
            }

            // Solid's own registration runs on the same factory, so one Reg call prepares both
            // generators.
            NcMech.Solids.Solid.Reg(factory);

            // TryAdd leaves an entry already registered under this name in place, so a second Reg
            // call does not replace the first generator.
            factory.Generators.TryAdd
                (XName, (xElement, baseDirectory, relFile, progress, arg) =>
                    new FreeformHolder(xElement, baseDirectory, relFile, progress));
        }

        public static string XName = "FreeformHolder";

        /// <summary>
        /// Each optional child that is present overwrites what the parameterless constructor set
        /// up, and absent children leave those defaults.
        /// </summary>
        public FreeformHolder(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress)
            : this()
        {
            //変数の定義
            var resDir = PathUtil.ResolveSubDirectory(baseDirectory, relFile, PathKeys.ResourceDirectory);

            this.SetNameNote(src);

            if (src.Element(PathKeys.Geom) != null)
            {
                this.Geom = XFactory.GenByChild<IStlSource>(
                    src.Element(PathKeys.Geom), resDir,
                    progress);
            }

            // When both Geom and Stl children exist, this branch runs later and its result
            // replaces the geometry read above; the STL is wrapped in a TransformationGeom so a
            // GeomTransformer read next can be attached.
            if (src.Element(PathKeys.Stl) != null)
            {
                var geom = XFactory.GenByChild<IGetStl>(
                    src.Element(PathKeys.Stl), resDir,
                    progress);

                this.Geom = new TransformationGeom(geom);
            }

            if (src.Element(PathKeys.GeomTransformer) != null)
            {
                var geomTransformer = XFactory.GenByChild<ITransformer>(
                    src.Element(PathKeys.GeomTransformer), resDir,
                    progress);

                // The transformer is applied only when the geometry is a TransformationGeom; for
                // any other geometry it is read and dropped.
                if (this.Geom is TransformationGeom transformationGeom)
                {
                    transformationGeom.Transformer = geomTransformer;
                }
            }

            if (src.Element(PathKeys.GeomToSpindleTransformer) != null)
            {
                this.GeomToSpindleTransformer = XFactory.GenByChild<ITransformer>(
                    src.Element(PathKeys.GeomToSpindleTransformer), resDir,
                    progress);
            }

            if (src.Element(PathKeys.GeomToCutterTransformer) != null)
            {
                this.GeomToCutterTransformer = XFactory.GenByChild<ITransformer>(
                    src.Element(PathKeys.GeomToCutterTransformer), resDir,
                    progress);
            }

            // These keys fill the same two properties as the Geom-prefixed keys above; being read
            // later, they win when both forms appear.
            if (src.Element(PathKeys.ToSpindleTransformer) != null)
            {
                this.GeomToSpindleTransformer = XFactory.GenByChild<ITransformer>(
                    src.Element(PathKeys.ToSpindleTransformer), resDir,
                    progress);
            }

            if (src.Element(PathKeys.ToCutterTransformer) != null)
            {
                this.GeomToCutterTransformer = XFactory.GenByChild<ITransformer>(
                    src.Element(PathKeys.ToCutterTransformer), resDir,
                    progress);
            }

            // A missing resolution element, or one without a child element, leaves the default of
            // 0.5 mm and 5 degrees.
            var x = src.Element(PathKeys.SolidPolarResolution2d);
            if (x == null)
            {
                return;
            }

            var y = x.GetFirstChildElement();
            if (y == null)
            {
                return;
            }

            // Assigning through the property setter rebuilds the Solid when the read resolution
            // differs from the current one.
            InvokeUtil.SelfInvoke<XElement, PolarResolution2d>(y, this.Gen_SolidPolarResolution2d);
        }

        /// <summary>
        /// Owns the three anchors created in the constructor; GetAsmb hands it out for display.
        /// </summary>
        private Asmb Asmb { get; } = new Asmb();

        public FreeformHolder()
        {
            // The PolarResolution2d initializer has already filled its backing field before this
            // body runs, so the first Solid gets the default resolution around an empty
            // TransformationGeom.
            this.Solid = new Solid(new TransformationGeom(), PolarResolution2d);
            this.GeomAnchor = new Anchor(this.Asmb, PathKeys.GeomAnchor);
            this.SpindleMount = new Anchor(this.Asmb, PathKeys.SpindleMountAnchor);
            this.CutterMount = new Anchor(this.Asmb, PathKeys.CutterMountAnchor);
            // Both branches start at the geometry anchor with a static translation until the
            // transformer properties replace it.
            this.GeomAnchorToSpindleMountBranch = new Branch(this.GeomAnchor, this.SpindleMount, new StaticTranslation());
            this.GeomToCutterBranch = new Branch(this.GeomAnchor, this.CutterMount, new StaticTranslation());
        }

        public FreeformHolder(IStlSource geom)
            : this()
            => this.Geom = geom;

        /// <summary>
        /// Empty when no geometry is set.
        /// </summary>
        public string AbstractNote => (this.Geom as IStlSource)?.KindName() ?? string.Empty;

        public Anchor GeomAnchor { get; }

        public Anchor SpindleMount { get; }

        public Anchor CutterMount { get; }

        public Branch GeomAnchorToSpindleMountBranch { get; }

        public Branch GeomToCutterBranch { get; }

        public IStlSource? Geom
        {
            // The geometry lives inside the Solid, so a resolution change keeps it only because
            // the rebuilt Solid is made from the old one's Geom.
            get => (this.Solid!.Geom as IStlSource);
            set
            {
                if (this.Solid!.Geom == value) return;
                this.Solid!.Geom = value;
            }
        }

        private Solid Solid { get => field; set; }

        public ITransformer? GeomToSpindleTransformer
        {
            get => this.GeomAnchorToSpindleMountBranch.Transformer;
            set => this.GeomAnchorToSpindleMountBranch.Transformer = value;
        }

        public ITransformer? GeomToCutterTransformer
        {
            get => this.GeomToCutterBranch.Transformer;
            set => this.GeomToCutterBranch.Transformer = value;
        }

        /// <summary>
        /// Only clears the Solid's cache; geometry, anchors and transformers are left as they are.
        /// </summary>
        public void UpdateByGeom()
            => this.Solid!.ClearCache();

        public Solid? GetSolid() => this.Solid;

        public string Name { get; set; }

        public string Note { get; set; }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            this.Solid?.ExpandToBox3d(ref dst);
        }

        public void Display(Bind bind)
        {
            bind.PushColorByRgbOffset(IHolder.ThemeColor);

            this.GetSolid()?.Display(bind);

            bind.PopColor();
        }

        /// <summary>
        /// The spindle mount serves as the fletch mount and the cutter mount as the tail mount.
        /// </summary>
        public Anchor GetFletchMount() => this.SpindleMount;

        public Anchor GetTailMount() => this.CutterMount;

        /// <summary>
        /// A new single-entry list is built on each call, pairing the Solid with the geometry
        /// anchor.
        /// </summary>
        public System.Collections.Generic.List<IAnchoredDisplayee> GetAnchoredDisplayeeList() =>
            new() { new AnchoredDisplayee(this.GetAnchor(), this.Solid) };

        public Anchor GetAnchor() => this.GeomAnchor;

        public Asmb GetAsmb() => this.Asmb;

        public string CollidableName => PathKeys.Solid;

        public Anchor? GetCollidableAnchor() => this.GeomAnchor;

        public ICollidable GetCollidable() => this.Solid!;

        public IAnchoredCollidableNode GetAnchoredCollidableNode() => this;

        public ICollidee? GetCollidee() => this.Solid!.GetCollidee();

        /// <summary>
        /// PolarResolution2d is assigned last in the initializer, so when it differs from the
        /// default the Solid is rebuilt around the already duplicated geometry rather than losing
        /// it.
        /// </summary>
        public object Duplicate(params object[] res)
        {
            //変数の定義

            var dup = new FreeformHolder()
            {
                Geom = this.Geom?.TryDuplicate(),
                GeomToSpindleTransformer = GeomToSpindleTransformer?.Clone(),
                GeomToCutterTransformer = GeomToCutterTransformer?.Clone(),

                Name = this.Name.AsSpan().ToString(),
                Note = this.Note.AsSpan().ToString(),
                PolarResolution2d = this.PolarResolution2d,
            };

            return dup;
        }

        // Dispose patternの実装
        // Dispose(bool disposing)をオーバーロードする。
        // 引数の disposing は 
        // マネージリソースを解放するとき                  true
        // アンマネージリソースを解放するfinalizeメソッドから false.
        private bool disposed = false;
        /// <summary>
        /// The flag makes repeated calls dispose the Solid only once; with disposing false nothing
        /// is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            { // まだDisposeされてなければ
                if (disposing)
                {
                    //マネージリソースを開放する処理
                    GetSolid()!.Dispose();
                }

                this.disposed = true;
            }
        }

        public void Dispose()
        {
            // Disposeメソッドから Dispose(bool disposing)を呼ぶ
            Dispose(true);

            // GCに通知、finalizeメソッドを呼ばない
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The backing field is always updated, but the Solid is rebuilt only when the new value
        /// differs from its current one in linear or angular step, both null counting as equal.
        /// </summary>
        public PolarResolution2d PolarResolution2d
        {
            get => field;
            set
            {
                field = value;

                var v0 = this.Solid.PolarResolution2d;
                if ((v0 is null) &&
                    (value is null))
                {
                    return;
                }

                // For example, a new object holding 0.5 mm and 5 degrees against a Solid already
                // at those values returns here, while 0.25 mm and 5 degrees falls through to a
                // rebuild.
                if ((v0 is not null) &&
                    (value is not null) &&
                    (v0.LinearResolution_mm == value.LinearResolution_mm) &&
                    (v0.AngleResolution_rad == value.AngleResolution_rad))
                {
                    return;
                }

                // The replacement keeps the old geometry and colour, and the old Solid is disposed
                // only after the swap, so this.Solid is not left referring to a disposed instance.
                var oldValue = this.Solid;

                this.Solid = new(oldValue.Geom, value) { Rgb = oldValue.Rgb };

                oldValue.Dispose();
            }
        } = new(0.5, 5.0.ToRad());


        public void ClearCache() => this.Solid?.ClearCache();

        #region Xml生成元

        /// <summary>
        /// Geometry goes under the Geom key and transformers under the Geom-prefixed keys, so the
        /// XML constructor reads them back through those branches; a null value yields an empty
        /// element.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            //変数の定義
            var resDir = PathUtil.GetResourceDirectory(baseDirectory, relFile, PathKeys.ResourceDirectory);

            //要素の作成
            return new XElement(XName,
                new XAttribute(PathKeys.IsXGeoRoot, true),


                this.GetNameNoteXElementList(),

                new XElement(PathKeys.Geom, this.Geom?.MakeXmlSource(resDir, null, exhibitionOnly)),

                new XElement(PathKeys.GeomToSpindleTransformer,
                    this.GeomToSpindleTransformer?.MakeXmlSource(resDir, null, exhibitionOnly)),

                new XElement(PathKeys.GeomToCutterTransformer,
                    this.GeomToCutterTransformer?.MakeXmlSource(resDir, null, exhibitionOnly)),

                new XElement(PathKeys.SolidPolarResolution2d, this.PolarResolution2d?.ToXElement())
                );
        }

        /// <summary>
        /// Called by the XML constructor; going through the property triggers the Solid rebuild.
        /// </summary>
        private PolarResolution2d Gen_SolidPolarResolution2d(XElement src)
            => this.PolarResolution2d = new PolarResolution2d(src);

        #endregion Xml生成元
    }
}
