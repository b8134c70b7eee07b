/*
 * Builds a five-axis motion chain view over a GeneralMechanism. Whenever the mechanism reference
 * changes, UpdateByMechanism finds the table and tool-holder anchors among the assembly's direct
 * child anchors and takes the single branch leaving each. It then picks the X, Y, Z, A, B and C
 * drives out of the assembly's inner branches by name. The six drives are kept both as typed
 * properties and in McTransformers, whose order matches McCodes. Reg adds an XML generator to an
 * XFactory, and MakeXmlSource writes the chain back as a reference to the mechanism file.
 */
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Coloring;
using Hi.Disp;
using Hi.Disp.Treat;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Solids;
using System.Xml.Linq;

namespace DrameLio.Xyzabc
{
    public class GeneralXyzabcChain : IXyzabcChain
    {
        /// <summary>
        /// 向 XML 工厂注册本类型的生成器
        /// </summary>
        /// <param name="factory"></param>
        public static void Reg(XFactory factory = null)
        {
            // A null factory falls back to the shared XFactory.Default, so callers may register
            // without holding a factory.
            if (factory is null)
            {
                factory = XFactory.Default;
            }

            // The mechanism type is registered first because the XML constructor builds its
            // GeneralMechanism through the same factory.
            GeneralMechanism.Reg(factory);
            // The generator passes only its first, second and fourth arguments to the XML
            // constructor, as the element, base directory and progress sink; the other two are
            // ignored.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new GeneralXyzabcChain(c, d, f));
        }


        /// <summary>
        /// Null while no mechanism is set.
        /// </summary>
        public Asmb Asmb => GeneralMechanism?.Asmb;



        /// <summary>
        /// 工作台台面
        /// </summary>
        private Anchor TableBuckle
        {
            get => tableBuckle;
            set => tableBuckle = value;
        }
        private Anchor tableBuckle;

        /// <summary>
        /// 刀柄夹头
        /// </summary>
        private Anchor ToolBuckle
        {
            get => toolBuckle;
            set => toolBuckle = value;
        }
        private Anchor toolBuckle;

        /// <summary>
        /// x 轴
        /// </summary>
        public DynamicTranslation TransformerX
        {
            get => transformerX;
            private set => transformerX = value;
        }
        private DynamicTranslation transformerX;
        /// <summary>
        /// y 轴
        /// </summary>
        public DynamicTranslation TransformerY
        {
            get => transformerY;
            private set => transformerY = value;
        }
        private DynamicTranslation transformerY;

        /// <summary>
        /// z 轴
        /// </summary>
        public DynamicTranslation TransformerZ
        {
            get => transformerZ;
            private set => transformerZ = value;
        }
        private DynamicTranslation transformerZ;

        /// <summary>
        /// 围绕 x 轴自转的转动
        /// </summary>
        public DynamicRotation TransformerA
        {
            get => transformerA;
            private set => transformerA = value;
        }
        private DynamicRotation transformerA;

        /// <summary>
        /// 围绕 Y 轴自转的转动
        /// </summary>
        public DynamicRotation TransformerB
        {
            get => transformerB;
            private set => transformerB = value;
        }
        private DynamicRotation transformerB;

        /// <summary>
        /// 围绕 Z 轴自转的转动
        /// </summary>
        public DynamicRotation TransformerC
        {
            get => transformerC;
            private set => transformerC = value;
        }
        private DynamicRotation transformerC;

        /// <summary>
        /// 工作台台面
        /// </summary>
        private Branch BranchTableBuckle
        {
            get => branchTableBuckle;
            set => branchTableBuckle = value;
        }
        private Branch branchTableBuckle;

        /// <summary>
        /// 刀柄夹头
        /// </summary>
        private Branch BranchToolBuckle
        {
            get => branchToolBuckle;
            set => branchToolBuckle = value;
        }
        private Branch branchToolBuckle;

        /// <summary>
        /// 工作台变换矩阵
        /// </summary>
        public IStaticTransformer TableBuckleTransformer
        {
            // Yields null when the table branch was not found or its transformer is not an
            // IStaticTransformer.
            get => BranchTableBuckle?.Transformer as IStaticTransformer;
            // Setting needs a resolved table branch; with none, this throws
            // InvalidOperationException instead of dropping the value.
            set => (BranchTableBuckle ?? throw new InvalidOperationException(nameof(BranchTableBuckle) + Messages.ReferenceWasSetToNull)).Transformer = value;
        }

        /// <summary>
        /// 刀柄变换矩阵
        /// </summary>
        public IStaticTransformer ToolBuckleTransformer
        {
            get => BranchToolBuckle?.Transformer as IStaticTransformer;
            // Same rule as the table side: setting throws when the tool branch is null, and
            // getting yields null for a missing branch or a non-static transformer.
            set => (BranchToolBuckle ?? throw new InvalidOperationException(nameof(BranchToolBuckle) + Messages.ReferenceWasSetToNull)).Transformer = value;
        }
        public string GeneralMechanismFile
        {
            // Set by the XML constructor and handed to MakeXmlSource as the file to refer to when
            // saving.
            get => generalMechanismFile;
            set => generalMechanismFile = value;
        }
        private string generalMechanismFile;

        /// <summary>
        /// 加工中心通用机构
        /// </summary>
        public GeneralMechanism GeneralMechanism
        {
            get => generalMechanism;
            set
            {
                // Assigning the same instance again skips the rebuild. Assigning null over a
                // mechanism still runs UpdateByMechanism, which then clears the chain.
                if (ReferenceEquals(generalMechanism, value))
                {
                    return;
                }

                // The field must hold the new value before UpdateByMechanism runs, because that
                // method reads it through the property.
                generalMechanism = value;

                UpdateByMechanism();

            }
        }
        private GeneralMechanism generalMechanism;

        //如果加工中心的机构被更新了，那么加工链也要随之更新。
        public void UpdateByMechanism()
        {
            // 机构被清空了？那么清空加工链。
            if (GeneralMechanism is null)
            {
                // Every derived reference is dropped so nothing points into a mechanism that is no
                // longer attached.
                TableBuckle = null;
                ToolBuckle = null;
                BranchTableBuckle = null;
                BranchToolBuckle = null;

                TransformerX = null;
                TransformerY = null;
                TransformerZ = null;
                TransformerA = null;
                TransformerB = null;
                TransformerC = null;
                // Six null slots keep the array the same length as McCodes, so index-based callers
                // still line up.
                McTransformers = new IDynamicRegular[6];

                return;
            }

            // 获取子节点
            var asmbChild = GeneralMechanism.Asmb.ChildAncs;
            // Only the assembly's direct child anchors are searched, and the first one with the
            // matching name wins.
            TableBuckle = asmbChild.FirstOrDefault(c => c.Name == Anchors.MachineTableBuckle);
            ToolBuckle = asmbChild.FirstOrDefault(c => c.Name == Anchors.MachineToolBuckle);

            // 取得挂载点上唯一的分支
            BranchTableBuckle = GetBranch(TableBuckle);
            // Either branch is null when its anchor is missing or has zero or several outgoing
            // branches; the buckle transformer properties then read null.
            BranchToolBuckle = GetBranch(ToolBuckle);

            // 遍历分支，按名称找出各轴的变换
            var branches = GeneralMechanism.Asmb.InnerBranches();
            TransformerX = null;
            TransformerY = null;
            TransformerZ = null;
            TransformerA = null;
            TransformerB = null;
            TransformerC = null;

            // Names are checked independently, so if two branches share an axis name the later one
            // wins. The as casts leave an axis null when its branch carries a transformer of
            // another kind.
            foreach (var branch in branches)
            {
                if (branch.Name == Branches.MachineTransformerX)
                {
                    TransformerX = branch.Transformer as DynamicTranslation;
                }
                if (branch.Name == Branches.MachineTransformerY)
                {
                    TransformerY = branch.Transformer as DynamicTranslation;
                }
                if (branch.Name == Branches.MachineTransformerZ)
                {
                    TransformerZ = branch.Transformer as DynamicTranslation;
                }
                if (branch.Name == Branches.MachineTransformerA)
                {
                    TransformerA = branch.Transformer as DynamicRotation;
                }
                if (branch.Name == Branches.MachineTransformerB)
                {
                    TransformerB = branch.Transformer as DynamicRotation;
                }
                if (branch.Name == Branches.MachineTransformerC)
                {
                    TransformerC = branch.Transformer as DynamicRotation;
                }
            }

            // Filled in X, Y, Z, A, B, C order so entry i pairs with mcCodes entry i.
            this.McTransformers =
            [
                TransformerX,
                TransformerY,
                TransformerZ,
                TransformerA,
                TransformerB,
                TransformerC
            ];
        }

        /// <summary>
        /// 尝试从挂载点获取唯一向外的分支。
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        private static Branch GetBranch(Anchor src)
        {
            // With a null anchor the map is null, so the Count test below compares null with 1 and
            // takes the null branch.
            var branchMap = src?.BranchMapInv;

            // Exactly one entry is required. For example, Count 0 or 2 returns null rather than
            // guessing which branch belongs to the chain.
            if (branchMap?.Count != 1)
            {
                return null;
            }
            else
            {
                return branchMap.Values.First();
            }

        }

        /// <summary>
        /// Axis codes in fixed X to C order; McTransformers is built in the same order so the two
        /// arrays pair by index.
        /// </summary>
        private string[] mcCodes = [
                Branches.MachineTransformerX,
                Branches.MachineTransformerY,
                Branches.MachineTransformerZ,
                Branches.MachineTransformerA,
                Branches.MachineTransformerB,
                Branches.MachineTransformerC];

        /// <summary>
        /// Six nulls until a mechanism is resolved. Constructing with a null mechanism leaves this
        /// untouched, because the setter's same-reference check returns early.
        /// </summary>
        private IDynamicRegular[] mcTransformers = new IDynamicRegular[6];

        public GeneralXyzabcChain(GeneralMechanism generalMechanism)
        {
            // Goes through the property setter so the chain members are resolved immediately.
            GeneralMechanism = generalMechanism;
        }

        public GeneralXyzabcChain(XElement src, 
            string baseDirectory, 
            IProgress<IMessage> progress)
        {
            // The mechanism is built from the child file-reference element. Assigning it through
            // the property resolves the chain before the file path is stored.
            GeneralMechanism = XFactory.GenByChild<GeneralMechanism>(src.Element(Labels.GeneralMechanismFileRef),
                baseDirectory,
                out var generalMechanismFile,
                progress);
            GeneralMechanismFile = generalMechanismFile;
        }


        public static string XName => GeneralMechanismNames.GeneralXyzabcChain;

        public virtual XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var ele = new XElement(XName);
            // With no mechanism the child element is written empty.
            ele.Add(new XElement(Labels.GeneralMechanismFileRef, GeneralMechanism == null ? null : XmlUtil.MakeXmlSourceToFileRef(GeneralMechanism, baseDirectory, GeneralMechanismFile, exhibitionOnly)));
            return ele;
        }

        public Asmb GetAsmb() => Asmb;
        public TalvoVan.Topo.IGetAnchor GetTableMount() => TableBuckle;
        public TalvoVan.Topo.IGetAnchor GetToolMount() => ToolBuckle;
        public DynamicRotation GetTransformerA() => TransformerA;
        public DynamicRotation GetTransformerB() => TransformerB;
        public DynamicRotation GetTransformerC() => TransformerC;
        public DynamicTranslation GetTransformerX() => TransformerX;
        public DynamicTranslation GetTransformerY() => TransformerY;
        public DynamicTranslation GetTransformerZ() => TransformerZ;

        public string[] McCodes
        {
            get => mcCodes;
            private set => mcCodes = value;
        }
        public IDynamicRegular[] McTransformers
        {
            get => mcTransformers;
            private set => mcTransformers = value;
        }

        public IXyzabcChain GetXyzabcChain() => this;
        /// <summary>
        /// These forwarders return null or do nothing when no mechanism is set.
        /// </summary>
        public Anchor GetAnchor() => GeneralMechanism?.GetAnchor();
        public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() => GeneralMechanism?.GetAnchorToSolidDictionary();
        public void ExpandToBox3d(ref box3d_t dst) => GeneralMechanism?.ExpandToBox3d(ref dst);
        public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
        {
            // Anchors without a solid are skipped. A solid with no colour of its own gets one
            // derived from its anchor's Guid. The whole result is null when the mechanism or its
            // AnchorToSolid map is null.
            return GeneralMechanism?.AnchorToSolid?.Where(c => c.Value != null)
                .Select(c =>
                    new AnchoredDisplayee(c.Key, new RgbWrapper(c.Value, c.Value.Rgb ?? ColorUtil.GetGloomyColor(c.Key.Guid, 0.5, 0.7)))
                    as IAnchoredDisplayee)
                .ToList();

        }

    }
}
