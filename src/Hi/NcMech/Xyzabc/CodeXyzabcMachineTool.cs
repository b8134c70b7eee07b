/*
 * Represents a machine tool whose X, Y, Z translations and A, B, C rotations come from a kinematic
 * chain, together with the collision index pairs to check. The XML constructor reads the chain
 * first, then optional flag-keyed solids and collision pairs, both of which depend on that chain.
 * MakeXmlSource writes the chain and pair settings back in the same layout. Nearly every query is
 * forwarded to the chain, so the chain must exist before any of them is called.
 */
using System.Xml.Linq;
using Hi.Collision;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Solids;
using DrameLio.Xyzabc;

namespace Hi.NcMech.Xyzabc;

public class CodeXyzabcMachineTool
    : IXyzabcMachineTool, IGetXyzabcChain, IMachiningChain, IGetAsmb, IGetTopoIndex, IGetAnchor, IMakeXmlSource, IGetAnchorToSolidDictionary, IDisplayee, IExpandToBox3d,
      IGetAnchoredDisplayeeList, IGetCollisionIndexPairs, IXyzabcChain, INameNote {
    /// <summary>
    /// Dependent types are registered first so that nested Chain, Solid and pair elements can be
    /// generated. TryAdd keeps any generator already registered under a name, so on repeated calls
    /// the first registration stays in place.
    /// </summary>
    public static void Reg( XFactory? factory=null ) {
        factory ??= XFactory.Default;
        CodeXyzabcChain.Reg(factory);
        GeneralXyzabcChain.Reg(factory);
        Solid.Reg(factory);

        CollisionIndexPair.Reg(factory);

        factory.Generators.TryAdd(XName, ( src, baseDirectory, relFile, progress, res ) => new CodeXyzabcMachineTool(src, baseDirectory, progress));
        // This name is read with the same XML layout, but only the parsed chain is handed to
        // GeneralXyzabcMachineTool; the name, note and collision pairs built here are not passed
        // on.
        factory.Generators.TryAdd(TypeNames.GeneralXyzabcMachineTool, ( src, baseDirectory, relFile, progress, res ) => {
            var mp = new CodeXyzabcMachineTool(src, baseDirectory, progress);
            return new GeneralXyzabcMachineTool(mp.XyzabcChain!);
        });
    }

    public static string XName => TypeNames.CodeXyzabcMachineTool;

    public CodeXyzabcMachineTool( XElement src, string baseDirectory, IProgress<IMessage> progress ) {
        this.SetNameNote(src);

        this.xyzabcChain = XFactory.GenByChild<IXyzabcChain>(src.Element(TypeNames.Chain)!, baseDirectory, progress)!;
        if ( src.Element(TypeNames.Solids) is { } X1 ) {
            // Every Solid element needs a Flag attribute to serve as its key: a missing one
            // throws, and two solids with the same flag make ToDictionary throw.
            var solids = X1.Elements(TypeNames.Solid)
                           .ToDictionary(e => e.Attribute(TypeNames.Flag)!.Value,
                                         e => XFactory.GenByChild<Solid>(e, baseDirectory, progress)!);
            {
                var anchorToSolid = new Dictionary<Anchor, Solid>();
                if ( anchorToSolid != null )
                    XyzabcUtil.BuildAnchorToSolid(anchorToSolid, this.GetAsmb()?.GetDescendantAnchors(true) ?? [],
                                                  solids);
                // The anchor map is attached only when the chain is a CodeXyzabcChain; for any
                // other chain kind it is built and then dropped.
                if ( this.XyzabcChain is CodeXyzabcChain codeXyzabcChain )
                    codeXyzabcChain.AnchorToSolid = anchorToSolid;
            }
        }

        // Without this element the pair set stays empty and the auto flag keeps its default of
        // true, so a later MakeXmlSource writes only the flag.
        if ( src.Element(TypeNames.CollisionIndexPairs) is { } X2 && X2 != null ) {
            // The attribute text must parse with bool.Parse, as true or False do, or loading
            // throws. When it is true, any child pair elements are ignored and the pairs are
            // regenerated from the chain.
            if ( X2.Attribute(TypeNames.EnableAutoGeneratingCollisionIndexPairs) != null &&
                 bool.Parse(X2.Attribute(TypeNames.EnableAutoGeneratingCollisionIndexPairs)!.Value) ) {
                EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded = true;
                CollisionIndexPairs
                    = XyzabcUtil.GenerateCollisionIndexPairs(this.XyzabcChain!).ToHashSet();
            } else {
                EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded = false;
                foreach ( var collisionIndexPair in X2.Elements().Select(e => XFactory.Gen<CollisionIndexPair>(e, baseDirectory, progress, true, this)) ) {
                    CollisionIndexPairs.Add(collisionIndexPair);
                }
            }
        }
    }

    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly ) {
        var xyzabcMachineToolSrc
            = new XElement(XName, this.GetNameNoteXElementList(),
                           new XElement(TypeNames.Chain, this.XyzabcChain!.MakeXmlSource(baseDirectory, null, exhibitionOnly)!));
        // With auto-generation on, only the flag is saved and the pairs are rebuilt from the chain
        // on the next load; otherwise every pair is written as a child element.
        if ( EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded )
            xyzabcMachineToolSrc.Add(new XElement(TypeNames.CollisionIndexPairs,
                               new XAttribute(TypeNames.EnableAutoGeneratingCollisionIndexPairs, EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded)));
        else
            xyzabcMachineToolSrc.Add(new XElement(TypeNames.CollisionIndexPairs,
                               new XAttribute(TypeNames.EnableAutoGeneratingCollisionIndexPairs, EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded),
                               this.CollisionIndexPairs.Select(pair => pair.MakeXmlSource(baseDirectory, null, exhibitionOnly)).ToArray()));
        return xyzabcMachineToolSrc;
    }


    private string? name;
    public string? Name { get=>name; set=>name=value; }

    private string? note;
    public string? Note { get=>note; set=>note=value; }

    private readonly IXyzabcChain? xyzabcChain;
    public IXyzabcChain? XyzabcChain => xyzabcChain;

    private bool enableAutoGeneratingCollisionIndexPairsOnXmlLoaded = true;
    public bool EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded
    { get => enableAutoGeneratingCollisionIndexPairsOnXmlLoaded; set => enableAutoGeneratingCollisionIndexPairsOnXmlLoaded = value; }

    /// <summary>
    /// Starts empty, so tools built from a chain or a code string have no pairs until
    /// GenerateCollisionIndexPairs runs or the set is assigned.
    /// </summary>
    private HashSet<CollisionIndexPair> collisionIndexPairs = [];
    public HashSet<CollisionIndexPair> CollisionIndexPairs
    { get => collisionIndexPairs; set => collisionIndexPairs = value; }



    /// <param name="xyzabcChain">The kinematic chain of this machine tool.</param>
    public CodeXyzabcMachineTool( CodeXyzabcChain xyzabcChain ) {
        this.xyzabcChain = xyzabcChain;
    }
    public CodeXyzabcMachineTool( string chainCode="[O][Z][C][w];[O][Y][X][B][S][t]", bool isVertical=true ) : this(new CodeXyzabcChain(chainCode, isVertical)) {
    }
    /// <summary>
    /// These anchor lookups use conditional access and yield null when the chain or buckle is
    /// absent, unlike GetTableBuckle and GetToolBuckle below, which throw on a null chain.
    /// </summary>
    public Anchor? TableAnchor => ((IMachiningChain?)this.XyzabcChain)?.GetTableBuckle()?.GetAnchor();
    public Anchor? ToolAnchor => ((IMachiningChain?)this.XyzabcChain)?.GetToolBuckle()?.GetAnchor();
    public IXyzabcChain? GetXyzabcChain() => this.XyzabcChain;
    public List<IAnchoredDisplayee>? GetAnchoredDisplayeeList() => this.XyzabcChain?.GetAnchoredDisplayeeList();
    /// <summary>
    /// Nothing is drawn when the chain is null; otherwise the chain's assembly is drawn at the
    /// chain anchor together with its anchored displayees.
    /// </summary>
    public void Display( Bind bind )
        => this.XyzabcChain?.GetAsmb().Display(bind, this.XyzabcChain!.GetAnchor(), this.GetAnchoredDisplayeeList()?.ToArray());
    public void ExpandToBox3d( Box3d dst ) => this.XyzabcChain?.ExpandToBox3d(dst);
    public Anchor GetAnchor() => this.XyzabcChain!.GetAnchor();
    public IEnumerable<CollisionIndexPair> GetCollisionIndexPairs() => CollisionIndexPairs;
    public CodeXyzabcMachineTool GetXyzabcMachineTool() => this;
    public IMachiningChain GetMachiningChain() => this.GetXyzabcChain()!;
    public DynamicTranslation GetTransformerX() => this.XyzabcChain!.GetTransformerX();
    public DynamicTranslation GetTransformerY() => this.XyzabcChain!.GetTransformerY();
    public DynamicTranslation GetTransformerZ() => this.XyzabcChain!.GetTransformerZ();
    public DynamicRotation GetTransformerA() => this.XyzabcChain!.GetTransformerA();
    public DynamicRotation GetTransformerB() => this.XyzabcChain!.GetTransformerB();
    public DynamicRotation GetTransformerC() => this.XyzabcChain!.GetTransformerC();

    public IGetAnchor? GetTableBuckle() => ((IMachiningChain)this.XyzabcChain!).GetTableBuckle();
    public IGetAnchor? GetToolBuckle() => ((IMachiningChain)this.XyzabcChain!).GetToolBuckle();
    public Asmb GetAsmb() => ((IGetAsmb)this.XyzabcChain!).GetAsmb();


    /// <summary>
    /// 获取几何体字典。
    /// </summary>
    public Dictionary<Anchor, Solid>? GetAnchorToSolidDictionary()=>((IGetAnchorToSolidDictionary)XyzabcChain!)?.GetAnchorToSolidDictionary();
    public Dictionary<string, IDynamicRegular> GetMcCodeTransformerDictionary()
        => TalvoVan.MachiningChainUtil.GetMcCodeTransformerDictionary(XyzabcChain);
    public string[] McCodes => ((IMachiningChain)XyzabcChain!).McCodes;
    public IDynamicRegular[] McTransformers => ((IMachiningChain)XyzabcChain!).McTransformers;

    /// <summary>
    /// 自动重新生成碰撞需要检测的坐标对
    /// </summary>
    public void GenerateCollisionIndexPairs() => CollisionIndexPairs = [.. XyzabcUtil.GenerateCollisionIndexPairs(this.XyzabcChain!)];
}
