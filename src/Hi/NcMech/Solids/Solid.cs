/*
 * Wraps an IGetStl geometry and lazily derives from it a triangle mesh, a TriTree for collision
 * and a face drawing, each cached under one lock and dropped together by ClearCache. GetStl feeds
 * GetTriTree, ExpandToBox3d and Display, so every derived view is built from one mesh. Reg
 * registers the geometry generators the Geom element may need, then the Solid generator;
 * MakeXmlSource writes the Geom, PolarResolution2d and Rgb elements that the XML constructor reads
 * back.
 */
using System.Xml.Linq;
using Hi.Collision;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Resolution;

namespace Hi.NcMech.Solids
{
    /// <summary>
    /// A geometry with its meshing resolution and colour; it gives the triangles, the collision tree and the drawing of the geometry.
    /// </summary>
    public class Solid : ICollidable, IGetTriTree, IGetStl, IDisplayee, IExpandToBox3d, IMakeXmlSource, IClearCache, IUpdateByContent, IDisposable
    {
        /// <summary>How a solid is drawn.</summary>
        public enum RenderingModeEnum
        {
            Off,
            Hide,
            Solid,
        }

        public static string XName => nameof(Solid);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            StlFile.Reg(factory);
            Cylindroid.Reg(factory);
            Box3d.Reg(factory);
            GeomCombination.Reg(factory);
            // TryAdd leaves an existing generator under this name untouched.
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new Solid(src, baseDirectory, progress));
        }

        private IGetStl geom;
        private Stl stlCache;
        private TriTree triTreeCache;
        private Drawing faceDrawing;
        /// <summary>
        /// Guards stlCache, triTreeCache and faceDrawing; each is built at most once until
        /// ClearCache resets it.
        /// </summary>
        private readonly object cacheLock = new();

        public Solid() { }

        public Solid(IGetStl geom, PolarResolution2d polarResolution2d = null)
        {
            this.geom = geom;
            PolarResolution2d = polarResolution2d;
        }

        public Solid(XElement src, string baseDirectory, IProgress<IMessage> progress)
        {
            geom = XFactory.GenByChild<IGetStl>(src.Element(nameof(Geom)), baseDirectory, progress, true);
            // A missing PolarResolution2d or Rgb element leaves that value null, meaning the
            // default resolution or the owner's colour.
            if (src.Element(PolarResolution2d.XName) is { } res)
                PolarResolution2d = new PolarResolution2d(res);
            if (src.Element(nameof(Rgb)) is { } rgb)
                Rgb = new vec3d_t(rgb.Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName,
                new XElement(nameof(Geom), (Geom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
                PolarResolution2d?.ToXElement(),
                Rgb is { } rgb ? new XElement(nameof(Rgb), rgb.CsvText) : null);

        /// <summary>The source geometry; setting it drops the caches.</summary>
        public IGetStl Geom
        {
            get => geom;
            set
            {
                // Setting the same instance keeps the caches; any other value, null included,
                // drops them.
                if (ReferenceEquals(geom, value)) return;
                geom = value;
                ClearCache();
            }
        }

        /// <summary>Resolution used when the geometry is meshed from a revolved or analytic shape; null for its default.</summary>
        public PolarResolution2d PolarResolution2d { get; }

        /// <summary>Colour, or null for the colour of the owner.</summary>
        public vec3d_t? Rgb { get; set; }

        public IGetStl GetSourceGeom() => Geom;

        public Stl GetStl()
        {
            // Geometries implementing IGenStl are meshed at PolarResolution2d, others give their
            // own mesh; a null result is not cached, so the next call tries again.
            lock (cacheLock)
                return stlCache ??= Geom is IGenStl gen ? gen.GenStl(PolarResolution2d) : Geom?.GetStl();
        }

        public TriTree GetTriTree()
        {
            // The mesh is fetched before this method takes the lock; an absent mesh gives an empty
            // tree rather than null.
            var stl = GetStl();
            lock (cacheLock)
                return triTreeCache ??= new TriTree(stl?.Tris ?? new List<tri3d_t>());
        }

        public ICollidee GetCollidee() => GetTriTree();

        /// <summary>
        /// Clears all three caches under the lock, disposing the drawing, then asks the geometry to
        /// release its own mesh cache outside the lock.
        /// </summary>
        public void ClearCache()
        {
            lock (cacheLock)
            {
                stlCache = null;
                triTreeCache = null;
                faceDrawing?.Dispose();
                faceDrawing = null;
            }
            (Geom as IReleaseStlCache)?.ReleaseStlCache();
        }

        public void UpdateByContent() => ClearCache();

        public void ExpandToBox3d(ref box3d_t dst) => GetStl()?.ExpandToBox3d(ref dst);

        public void Display(Bind bind) => Display(bind, RenderingModeEnum.Solid);

        public void Display(Bind bind, RenderingModeEnum mode)
        {
            // Off and Hide draw nothing, as does a solid with no mesh.
            if (mode is RenderingModeEnum.Off or RenderingModeEnum.Hide || GetStl() is not { } stl)
                return;
            // The colour is pushed only when Rgb is set and popped on the same condition, leaving
            // the owner's colour otherwise.
            if (Rgb is { } rgb) bind.PushColorByRgb(rgb);
            lock (cacheLock)
                faceDrawing ??= Tri3dDispUtil.GetFaceDrawing(stl.Tris);
            faceDrawing.Display(bind);
            if (Rgb is not null) bind.PopColor();
        }

        public void Dispose() => ClearCache();
    }
}
