/*
 * Holds a workpiece as a small mechanism: an assembly of anchors joined by branches, with three
 * anchor roles (fixture mount, program zero, geometry) that must belong to that assembly. It also
 * carries the raw and ideal geometry, cutting parameters and material. Instances come from the
 * default constructor plus the default anchor setup, or from XML through a generator registered
 * with the factory. The XML constructor reads either the mechanism layout or an older set of
 * mounting transforms, and MakeXmlSource writes the same elements back. Clone round-trips the
 * mechanism through that XML while copying or sharing the geometry and parameter objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Solids;
using Hi.Physics;
using Hi.MillingForces.Fittings;
using Hi.Common.PathUtils;

namespace Hi.NcMech.Workpieces
{
    public class Workpiece :
        IMechanism,
        IMakeXmlSource,
        IGetCuttingPara
    {
        public const string DefaultAsmbName = "Workpiece";

        /// <summary>
        /// Registers each geometry, material and transformer type the XML constructor may meet,
        /// then maps XName to the XML constructor. TryAdd leaves an existing generator in place, so
        /// repeated calls keep the first entry; the lambda ignores its extra arguments.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            Box3d.Reg(factory);
            Cylindroid.Reg(factory);
            StlFile.Reg(factory);
            CubeTreeFile.Reg(factory);
            TransformationGeom.Reg(factory);
            WorkpieceMaterial.Reg(factory);
            TransformerUtil.Reg(factory);
            factory.Generators.TryAdd(XName,
                (src, baseDirectory, relFile, progress, args) => new Workpiece(src, baseDirectory, relFile, progress));
        }

        /// <summary>
        /// Same resource string as CollidableName, so the root XML element name and the collidable
        /// name stay identical.
        /// </summary>
        public static string XName => NcMechResources.Workpiece_v3_6_176_CollidableNameWorkpiece;

        Asmb _asmb;
        public Asmb Asmb
        {
            get => _asmb;
            private set => _asmb = value;
        }

        Anchor _root;
        public Anchor Root
        {
            get => _root;
            private set => _root = value;
        }

        /// <summary>
        /// Maps anchors of Asmb to their attached solids; it starts empty and is replaced as a
        /// whole when a mechanism is read from XML.
        /// </summary>
        Dictionary<Anchor, Solid> _anchorToSolid;
        public Dictionary<Anchor, Solid> AnchorToSolid
        {
            get => _anchorToSolid;
            private set => _anchorToSolid = value;
        }

        public const double DefaultInitResolution_mm = 0.125;

        /// <summary>
        /// Grid resolution in millimetres for the initial geometry; an XML value under
        /// InitResolution or the older res element replaces it.
        /// </summary>
        double _initResolution = DefaultInitResolution_mm;

        public double InitResolution
        {
            get => _initResolution;
            set => _initResolution = value;
        }

        /// <summary>
        /// Returns the larger of the 0.125 mm default and the licensed grid width for the given
        /// reference size, so the result never drops below the default; e.g. a licensed width of
        /// 0.5 gives 0.5, while one of 0.05 gives 0.125.
        /// </summary>
        public static double LicensedDefaultResolution_mm(double referenceSize_mm)
        {
            return Math.Max(
                DefaultInitResolution_mm,
                Licenses.LicenseCaps.LicensedGridWidth_mm(referenceSize_mm));
        }

        public const double DefaultDiffVisualRadius_mm = 0.1;

        /// <summary>
        /// Only finite positive values from XML replace this 0.1 mm default; the property setter
        /// itself accepts any value.
        /// </summary>
        double _diffVisualRadius_mm = DefaultDiffVisualRadius_mm;

        public double DiffVisualRadius_mm
        {
            get => _diffVisualRadius_mm;
            set => _diffVisualRadius_mm = value;
        }

        public IMakeXmlSource InitGeom { get; set; }

        /// <summary>
        /// File the cutting parameters came from; it is passed back when writing so the parameters
        /// can be stored as a file reference.
        /// </summary>
        string _cuttingParaFile;
        public string CuttingParaFile
        {
            get => _cuttingParaFile;
            set => _cuttingParaFile = value;
        }

        ICuttingPara _cuttingPara;
        public ICuttingPara CuttingPara
        {
            get => _cuttingPara;
            set => _cuttingPara = value;
        }

        string _workpieceMaterialFile;
        public string WorkpieceMaterialFile
        {
            get => _workpieceMaterialFile;
            set => _workpieceMaterialFile = value;
        }

        WorkpieceMaterial _workpieceMaterial = new();
        public WorkpieceMaterial WorkpieceMaterial
        {
            get => _workpieceMaterial;
            set => _workpieceMaterial = value;
        }

        /// <summary>
        /// The three anchor setters go through ValidateOwnedAnchor, so each role may be null or an
        /// anchor of the current Asmb; assigning an anchor from another assembly throws.
        /// </summary>
        Anchor _fixtureMountAnchor;
        public Anchor FixtureMount
        {
            get => _fixtureMountAnchor;
            set => _fixtureMountAnchor = ValidateOwnedAnchor(value,
                nameof(FixtureMount));
        }

        Anchor _programZeroAnchor;
        public Anchor ProgramZeroAnchor
        {
            get => _programZeroAnchor;
            set => _programZeroAnchor = ValidateOwnedAnchor(value,
                nameof(ProgramZeroAnchor));
        }

        Anchor _geomAnchor;
        public Anchor GeomAnchor
        {
            get => _geomAnchor;
            set => _geomAnchor = ValidateOwnedAnchor(value,
                nameof(GeomAnchor));
        }

        /// <summary>
        /// Accepts null unchanged. A non-null anchor must appear among Asmb.DescendantAnchors(),
        /// found by a linear scan, otherwise an ArgumentException names the anchor, the assembly
        /// and the role. With Asmb null, every non-null anchor is rejected.
        /// </summary>
        Anchor ValidateOwnedAnchor(Anchor anchor, string anchorRole)
        {
            if (anchor != null && (Asmb == null || !Asmb.DescendantAnchors().Contains(anchor)))
            {
                throw new ArgumentException(
                    NcMechResources.Workpiece_v3_6_175_ExternalAnchor(anchor.Name, Asmb?.Name, anchorRole),
                    nameof(anchor));
            }
            return anchor;
        }

        public bool TryGetFixtureToProgramZeroMat4d(out mat4d_t mat)
        {
            return Asmb.TryGetMat4d(FixtureMount, ProgramZeroAnchor, out mat);
        }

        public bool TryGetGeomToProgramZeroMat4d(out mat4d_t mat)
        {
            return Asmb.TryGetMat4d(GeomAnchor, ProgramZeroAnchor, out mat);
        }

        /// <summary>
        /// True only when both anchors are set and are either the same anchor or joined by a
        /// non-empty branch chain with no dynamic transformer; an empty chain yields false.
        /// </summary>
        public bool IsGeomToProgramZeroStatic()
        {
            if (GeomAnchor == null || ProgramZeroAnchor == null) return false;
            if (GeomAnchor == ProgramZeroAnchor) return true;
            var chain = Asmb.GetBranchChain(GeomAnchor, ProgramZeroAnchor);
            return chain.Count > 0 && chain.All(entry => entry.brn.Transformer is not IDynamicTransformer);
        }

        IGetStl _idealGeom;
        public IGetStl IdealGeom
        {
            get => _idealGeom;
            set => _idealGeom = value;
        }

        public string CollidableName => NcMechResources.Workpiece_v3_6_176_CollidableNameWorkpiece;

        /// <summary>
        /// Builds an assembly with just a root anchor; the role anchors stay null until
        /// InstallDefaultParts or ReadMechanismXml sets them.
        /// </summary>
        public Workpiece()
        {
            Asmb = new Asmb(NcMechResources.Workpiece_v3_6_176_CollidableNameWorkpiece);
            Root = new Anchor(Asmb, NcMechResources.Workpiece_v3_5_179_AnchorNameFixtureMount);
            AnchorToSolid = new Dictionary<Anchor, Solid>();
        }

        public static Workpiece CreateDefault()
        {
            var result = new Workpiece();
            result.InstallDefaultParts();
            return result;
        }

        /// <summary>
        /// Renames the root and makes it the fixture mount, then adds program-zero and geometry
        /// anchors. It links GeomAnchor to each of the other two by a StaticTranslation branch, so
        /// both the fixture and program-zero transforms are reachable from the geometry frame.
        /// </summary>
        void InstallDefaultParts()
        {
            Root.Name = nameof(FixtureMount);
            FixtureMount = Root;
            ProgramZeroAnchor = new Anchor(Asmb, nameof(ProgramZeroAnchor));
            GeomAnchor = new Anchor(Asmb, nameof(GeomAnchor));

            var geometryToFixture = Branch.Attach(GeomAnchor, FixtureMount, new StaticTranslation());
            geometryToFixture.Name = nameof(FixtureMount);

            var geometryToProgramZero = Branch.Attach(GeomAnchor, ProgramZeroAnchor, new StaticTranslation());
            geometryToProgramZero.Name = nameof(ProgramZeroAnchor);
        }

        /// <summary>
        /// Starts from the default constructor's assembly, then reads each setting, preferring the
        /// current element name over its older lowercase alias (res, geom, cuttingPara); a missing
        /// element leaves the default. Nested sources resolve relative to the resource directory
        /// derived from baseDirectory and relFile.
        /// </summary>
        public Workpiece(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress) : this()
        {
            var resDir = PathUtil.GetResourceDirectory(baseDirectory, relFile);
            if (src.Element(nameof(InitResolution)) != null)
            {
                InitResolution = XmlConvert.ToDouble(src.Element(nameof(InitResolution)).Value);
            }
            else if (src.Element("res") != null)
            {
                InitResolution = XmlConvert.ToDouble(src.Element("res").Value);
            }
            // A radius that fails to parse, or is infinite, NaN, zero or negative, is ignored;
            // e.g. "-0.2" keeps the 0.1 mm default.
            if (src.Element(nameof(DiffVisualRadius_mm)) != null
                && XmlUtil.TryToDouble(src.Element(nameof(DiffVisualRadius_mm)).Value, out var diffRadius_mm)
                && double.IsFinite(diffRadius_mm)
                && diffRadius_mm > 0)
            {
                DiffVisualRadius_mm = diffRadius_mm;
            }

            if (src.Element(nameof(InitGeom)) != null)
            {
                InitGeom = XFactory.GenByChild<IMakeXmlSource>(src.Element(nameof(InitGeom)), resDir, progress);
            }
            else if (src.Element("geom") != null)
            {
                InitGeom = XFactory.GenByChild<IMakeXmlSource>(src.Element("geom"), resDir, progress);
            }

            // An assembly element selects the mechanism layout; without it, the older
            // mounting-transform elements are converted into the default anchor layout.
            if (src.Element(Asmb.XName) != null)
            {
                ReadMechanismXml(src, resDir, progress);
            }
            else
            {
                ReadLegacyFixtureMountingXml(src, resDir, progress);
            }

            if (src.Element(nameof(CuttingPara)) != null)
            {
                // GenByChild also reports the file the element referred to, which is kept so
                // writing can reuse the reference.
                CuttingPara = XFactory.GenByChild<ICuttingPara>(src.Element(nameof(CuttingPara)), resDir, out var file, progress);
                CuttingParaFile = file;
            }
            else if (src.Element("cuttingPara") != null)
            {
                CuttingPara = XFactory.GenByChild<ICuttingPara>(src.Element("cuttingPara"), resDir, out var file, progress);
                CuttingParaFile = file;
            }

            if (src.Element(nameof(WorkpieceMaterial)) != null)
            {
                WorkpieceMaterial = XFactory.GenByChild<WorkpieceMaterial>(src.Element(nameof(WorkpieceMaterial)), resDir, out var file, progress);
                WorkpieceMaterialFile = file;
            }

            IdealGeom = XFactory.GenByChild<IGetStl>(src.Element(nameof(IdealGeom)), resDir, progress);
        }

        /// <summary>
        /// Replaces the constructor's assembly, root and solid map with those read from XML. Asmb
        /// must be assigned before the anchor roles, because their setters check membership in Asmb
        /// and would otherwise reject anchors of the new assembly. anchorIdMap resolves the id
        /// references, and FixtureMount falls back to an element named Fixture.
        /// </summary>
        void ReadMechanismXml(XElement src, string resDir, IProgress<IMessage> progress)
        {
            MechanismXml.Read(src, resDir, progress,
                out var asmb, out var root, out var anchorToSolid, out var anchorIdMap);
            Asmb = asmb;
            Root = root;
            AnchorToSolid = anchorToSolid;
            FixtureMount = MechanismXml.ReadAnchorReference(src, nameof(FixtureMount), anchorIdMap)
                ?? MechanismXml.ReadAnchorReference(src, "Fixture", anchorIdMap);
            ProgramZeroAnchor = MechanismXml.ReadAnchorReference(src, nameof(ProgramZeroAnchor), anchorIdMap);
            GeomAnchor = MechanismXml.ReadAnchorReference(src, nameof(GeomAnchor), anchorIdMap);
        }

        /// <summary>
        /// Builds the default three-anchor layout, then overwrites its two branch transformers from
        /// the older elements. The geometry-to-program-zero branch is set first because the
        /// mounting derivation below reads its transformer.
        /// </summary>
        void ReadLegacyFixtureMountingXml(XElement src, string resDir, IProgress<IMessage> progress)
        {
            InstallDefaultParts();
            var geometryToProgramZero = Branch.Get(GeomAnchor, ProgramZeroAnchor);
            var geometryToFixture = Branch.Get(GeomAnchor, FixtureMount);

            if (src.Element("mountingGeometricToZero") is { } geometricToZero)
            {
                geometryToProgramZero.Transformer = XFactory.GenByChild<ITransformer>(
                    geometricToZero, resDir, progress);
            }
            else if (src.Element("mountingZeroToGeometric") is { } zeroToGeometric)
            {
                // This element describes the opposite direction, so its inverse transformer is
                // stored.
                geometryToProgramZero.Transformer = XFactory.GenByChild<IGetInverseTransformer>(
                    zeroToGeometric, resDir, progress).GetInverseTransformer();
            }

            // A direct geometry-to-mounting transform wins and skips the derivation from a
            // mounting-relative-to-zero transform.
            if (src.Element("mountingGeometricToMounting") is { } geometricToMounting)
            {
                geometryToFixture.Transformer = XFactory.GenByChild<ITransformer>(
                    geometricToMounting, resDir, progress);
                return;
            }

            // Three element names are tried in order for the mounting-relative-to-zero transform;
            // if none exists, the fixture branch keeps its default StaticTranslation.
            var legacyMounting = src.Element("mountingRelToZero") ?? src.Element(nameof(FixtureMount))
                ?? src.Element("mountingRel");
            var mountingToZero = legacyMounting is null ? null
                : XFactory.GenByChild<ITransformer>(legacyMounting, resDir, progress);
            if (mountingToZero is not null)
            {
                ITransformer zeroToGeometric = geometryToProgramZero.Transformer;
                // When both transforms are pure translations, the difference of their offsets is
                // kept as a translation; e.g. a geometry-to-zero offset (10,0,0) and a
                // mounting-to-zero offset (4,0,0) give (6,0,0). Otherwise the inverse mounting
                // matrix times the geometry-to-zero matrix is stored as a general transform.
                if (mountingToZero is StaticTranslation mountingToZeroTranslation
                    && zeroToGeometric is StaticTranslation zeroToGeometricTranslation)
                {
                    geometryToFixture.Transformer = new StaticTranslation(
                        zeroToGeometricTranslation.Trans - mountingToZeroTranslation.Trans);
                }
                else
                {
                    geometryToFixture.Transformer = new GeneralTransform(
                        mountingToZero.GetMatInv() * zeroToGeometric.GetMat());
                }
            }
        }

        /// <summary>
        /// This public form always includes geometry, ideal geometry, cutting parameters and
        /// material.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return MakeXmlSource(baseDirectory, relFile, exhibitionOnly, true);
        }

        /// <summary>
        /// Writes resolution and radius, the optional initial geometry, the mechanism, the three
        /// anchor references, and optionally the ideal geometry, cutting parameters and material.
        /// Element names match those the XML constructor reads first, so the output reloads through
        /// the mechanism path. With includesGeometry false, only the layout and scalar settings are
        /// written, which Clone relies on.
        /// </summary>
        XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly, bool includesGeometry)
        {
            var resDir = PathUtil.GetResourceDirectory(baseDirectory, relFile);
            var xRes = new XElement(XName,
                new XElement(nameof(InitResolution), InitResolution),
                new XElement(nameof(DiffVisualRadius_mm), DiffVisualRadius_mm)
                );
            if (includesGeometry)
            {
                xRes.Add(new XElement(nameof(InitGeom), InitGeom?.MakeXmlSource(resDir, null, exhibitionOnly)));
            }
            MechanismXml.Write(xRes, this, resDir, exhibitionOnly);
            MechanismXml.WriteAnchorReference(xRes, nameof(FixtureMount), FixtureMount, false);
            MechanismXml.WriteAnchorReference(xRes, nameof(ProgramZeroAnchor), ProgramZeroAnchor, false);
            MechanismXml.WriteAnchorReference(xRes, nameof(GeomAnchor), GeomAnchor, false);
            if (includesGeometry)
            {
                xRes.Add(
                    new XElement(nameof(IdealGeom), (IdealGeom as IMakeXmlSource)?.MakeXmlSource(resDir, null, exhibitionOnly)),
                    new XElement(nameof(CuttingPara), XmlUtil.MakeXmlSourceToFileRef(CuttingPara, resDir, CuttingParaFile, exhibitionOnly)),
                    new XElement(nameof(WorkpieceMaterial), XmlUtil.MakeXmlSourceToFileRef(WorkpieceMaterial, resDir, WorkpieceMaterialFile, exhibitionOnly))
                    );
            }
            return xRes;
        }

        /// <summary>
        /// Round-trips the layout through XML without geometry, so the clone gets its own assembly
        /// and anchors. Geometry is duplicated where TryDuplicate yields a copy and shared
        /// otherwise, while cutting parameters and material are shared by reference.
        /// </summary>
        internal Workpiece Clone(string dir, IProgress<IMessage> progress)
        {
            var result = new Workpiece(MakeXmlSource(dir, null, true, false), dir, null, progress);
            result.InitGeom = InitGeom?.TryDuplicate() ?? InitGeom;
            result.IdealGeom = IdealGeom?.TryDuplicate() ?? IdealGeom;
            result.CuttingPara = CuttingPara;
            result.CuttingParaFile = CuttingParaFile;
            result.WorkpieceMaterial = WorkpieceMaterial;
            result.WorkpieceMaterialFile = WorkpieceMaterialFile;
            return result;
        }

        public ICuttingPara GetCuttingPara()
        {
            return CuttingPara;
        }

        public Asmb GetAsmb()
        {
            return Asmb;
        }

        public Anchor GetAnchor()
        {
            return Root;
        }

        public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary()
        {
            return AnchorToSolid;
        }
    }
}
