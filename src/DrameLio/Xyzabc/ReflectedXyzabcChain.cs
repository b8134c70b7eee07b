/*
 * Builds a mirrored copy of another XYZABC chain: a TopoReflection of the source assembly supplies
 * the mirrored assembly, and its anchor and transformer maps carry each source member over to its
 * mirror. Every member is looked up once in the constructor and then held read-only, so the copy's
 * axes can be driven without touching the source. Display and bounding-box queries work on the
 * mirrored assembly, and XML output holds only the element name.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using TalvoVan.Topo;
using Hi.NcMech.Solids;
using System.Xml.Linq;

namespace DrameLio.Xyzabc
{
    /// <summary>
    /// 镜像得到的 xyzabc 加工链
    /// </summary>
    public class ReflectedXyzabcChain : IXyzabcChain
    {
        public IXyzabcChain SourceChain => sourceChain;
        /// <summary>
        /// Set once in the constructor and never reassigned.
        /// </summary>
        readonly IXyzabcChain sourceChain;

        /// <summary>
        /// Source 的镜射及其相关信息
        /// </summary>
        public TopoReflection TopoReflection => topoReflection;
        readonly TopoReflection topoReflection;

        /// <summary>
        /// Source 对应的机构镜像
        /// </summary>
        public Asmb Asmb => asmb;
        readonly Asmb asmb;

        /// <summary>
        /// Source 对应的工作台挂载点
        /// </summary>
        public Anchor ChainBegin => chainBegin;
        readonly Anchor chainBegin;

        /// <summary>
        /// Source 对应的尾端挂载点
        /// </summary>
        public Anchor ChainEnd => chainEnd;
        readonly Anchor chainEnd;

        /// <summary>
        /// Source 对应的根挂载点
        /// </summary>
        public Anchor RootAnchor => rootAnchor;
        readonly Anchor rootAnchor;

        /// <summary>
        /// X 轴移动
        /// </summary>
        public DynamicTranslation TransformerX => transformerX;
        readonly DynamicTranslation transformerX;

        /// <summary>
        /// Y 轴移动
        /// </summary>
        public DynamicTranslation TransformerY => transformerY;
        readonly DynamicTranslation transformerY;

        /// <summary>
        /// Z 轴移动
        /// </summary>
        public DynamicTranslation TransformerZ => transformerZ;
        readonly DynamicTranslation transformerZ;

        /// <summary>
        /// 绕 x 轴自转
        /// </summary>
        public DynamicRotation TransformerA => transformerA;
        readonly DynamicRotation transformerA;

        /// <summary>
        /// 绕 Y 轴自转
        /// </summary>
        public DynamicRotation TransformerB => transformerB;
        readonly DynamicRotation transformerB;

        /// <summary>
        /// 绕 Z 轴自转
        /// </summary>
        public DynamicRotation TransformerC => transformerC;
        readonly DynamicRotation transformerC;

        /// <summary>
        /// 参考挂载点对应的零部件
        /// </summary>
        public Dictionary<Anchor, Solid> AnchorToSolid
        {
            get => anchorToSolid;
            set => anchorToSolid = value;
        }
        /// <summary>
        /// Starts empty and is not filled by the constructor, so the display list stays empty until
        /// a caller assigns a map.
        /// </summary>
        private Dictionary<Anchor, Solid> anchorToSolid = new();

        /// <summary>
        /// src 镜像化得到对应的信息
        /// </summary>
        /// <param name="src"></param>
        public ReflectedXyzabcChain(IXyzabcChain src)
        {
            // Stored first because the steps below read the source through SourceChain.
            sourceChain = src;

            // 检查源通用机构中端点存在
            XyzabcUtil.RequireEndAnchors(src);

            topoReflection = new TopoReflection(SourceChain.GetAsmb());
            // The mirrored assembly is taken from the reflection, so its anchors and transformers
            // are the ones the maps below point to.
            asmb = TopoReflection.HostAsmbTwins.B;

            // The mirror's root is found by looking up the source chain's own anchor.
            rootAnchor = TopoReflection.AnchorMap[SourceChain.GetAnchor()];

            // 提取通用机构的加工链成员，并映射到镜像
            chainBegin = TopoReflection.AnchorMap[SourceChain.GetTableMount().GetAnchor()];
            chainEnd = TopoReflection.AnchorMap[SourceChain.GetToolMount().GetAnchor()];
            // Each axis is mapped through the source transformer object. A null source axis, a
            // missing map entry, or a mapped transformer of another kind leaves the mirrored axis
            // null.
            if (SourceChain.GetTransformerX() is not null && TopoReflection.TransformerMap.TryGetValue(SourceChain.GetTransformerX(), out var transformerX))
            {
                this.transformerX = transformerX as DynamicTranslation;
            }
            if (SourceChain.GetTransformerY() is not null && TopoReflection.TransformerMap.TryGetValue(SourceChain.GetTransformerY(), out var transformerY))
            {
                this.transformerY = transformerY as DynamicTranslation;
            }
            if (SourceChain.GetTransformerZ() is not null && TopoReflection.TransformerMap.TryGetValue(SourceChain.GetTransformerZ(), out var transformerZ))
            {
                this.transformerZ = transformerZ as DynamicTranslation;
            }
            if (SourceChain.GetTransformerA() is not null && TopoReflection.TransformerMap.TryGetValue(SourceChain.GetTransformerA(), out var transformerA))
            {
                this.transformerA = transformerA as DynamicRotation;
            }
            if (SourceChain.GetTransformerB() is not null && TopoReflection.TransformerMap.TryGetValue(SourceChain.GetTransformerB(), out var transformerB))
            {
                this.transformerB = transformerB as DynamicRotation;
            }
            if (SourceChain.GetTransformerC() is not null && TopoReflection.TransformerMap.TryGetValue(SourceChain.GetTransformerC(), out var transformerC))
            {
                this.transformerC = transformerC as DynamicRotation;
            }


            // 复制代码字符串数组
            McCodes = src.McCodes.Clone() as string[];

            // Built from the mirrored axes in X to C order rather than copied from the source
            // array. It therefore pairs with McCodes by index only when the source lists its codes
            // in that order, as GeneralXyzabcChain does.
            McTransformers = new IDynamicRegular[]{
                TransformerX,
                TransformerY,
                TransformerZ,
                TransformerA,
                TransformerB,
                TransformerC
            };
        }

        /// <summary>
        /// Source 对应的加工代码
        /// </summary>
        public string[] McCodes { get; }
        /// <summary>
        /// Source 对应的动作组
        /// </summary>
        public IDynamicRegular[] McTransformers { get; }
        public TalvoVan.Topo.IGetAnchor GetTableMount() => ChainBegin;
        public TalvoVan.Topo.IGetAnchor GetToolMount() => ChainEnd;
        public DynamicTranslation GetTransformerX() => TransformerX;
        public DynamicTranslation GetTransformerY() => TransformerY;
        public DynamicTranslation GetTransformerZ() => TransformerZ;
        public DynamicRotation GetTransformerA() => TransformerA;
        public DynamicRotation GetTransformerB() => TransformerB;
        public DynamicRotation GetTransformerC() => TransformerC;
        public Asmb GetAsmb() => Asmb;
        public IXyzabcChain GetXyzabcChain() => this;
        public Anchor GetAnchor() => RootAnchor;

        /// <summary>
        /// The element name comes from a shared names instance, not from the source chain.
        /// </summary>
        public static string XName => ReflectedXyzabcChain_XyzabcStrucCollection.Instance.ReflectedXyzabcChain;

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Only the bare element is written; the source chain and its mirror state are not
            // stored.
            return new XElement(XName);
        }

        public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() => AnchorToSolid;
        public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
        {
            // Built from the mirrored assembly and the AnchorToSolid map, so it is empty until
            // that map is filled.
            return Asmb.GetAnchoredDisplayeeList(GetAnchorToSolidDictionary());
        }
        public void ExpandToBox3d(ref box3d_t dst)
        {
            // Does nothing when there is no assembly. Otherwise the box is grown from the root
            // anchor and the current display list.
            this.GetAsmb()?.ExpandToBox3d(ref dst, GetAnchor(), GetAnchoredDisplayeeList().ToArray());
        }
    }
}
