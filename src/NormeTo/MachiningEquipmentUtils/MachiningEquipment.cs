using Hi.Collision;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcMech.Holders;
using Hi.NcMech.Solids;
using TalvoVan.Topo;

namespace NormeTo.MachiningEquipmentUtils
{
    /// <summary>
    /// The equipment a machining session runs on, materialised from a <see cref="SetupEquipment"/>
    /// (<see cref="SetupEquipment.MaterialiseMachiningEquipment"/>): its own copies of the chain, fixture, workpiece and tool,
    /// wired together, with the collision pairs bound to them.
    /// </summary>
    public class MachiningEquipment : SetupEquipment
    {
        /// <summary>Registers the generators of the parts a materialised equipment is rebuilt from.</summary>
        public static void RegisterGenerators(XFactory factory)
        {
            factory ??= XFactory.Default;
            MachiningEquipmentCollisionIndex.Reg(factory);
            CollisionIndexPair.Reg(factory);
            Solid.Reg(factory);
            CylindroidHolder.Reg(factory);
            FreeformHolder.Reg(factory);
            FreeformRemover.Reg(factory);
            MachiningToolHouse.Reg(factory);
        }

        /// <summary>The set-up this equipment was materialised from.</summary>
        public SetupEquipment AuthoredFace { get; init; }

        /// <summary>The pairs checked by <see cref="Detect"/>: the chain's own, or the equipment members' by default.</summary>
        public List<CollisionIndexPair> CollisionIndexPairs { get; } = new();

        /// <summary>Workpiece against cutter, checked only while the spindle stands still.</summary>
        private CollisionIndexPair idlePair;
        private (ICutter Cutter, ICollidable Collidable) cutterCollidable;
        private (IMakeXmlSource Geom, Solid Solid) workpieceSolid;

        /// <summary>Wires the members and binds the collision pairs to them.</summary>
        public void Evaluate()
        {
            Rewire();
            CollisionIndexPairs.Clear();
            CollisionIndexPairs.AddRange(MachiningChain is IGetCollisionIndexPairs chainPairs
                ? chainPairs.GetCollisionIndexPairs()
                : CollidableComponentUtil.GenerateCollisionIndexPairs(CollidableComponentUtil.WorkSideKeys, CollidableComponentUtil.ToolSideKeys));
            idlePair = new CollisionIndexPair(new MachiningEquipmentCollisionIndex(nameof(EquipmentMember.WorkpieceCollidable)),
                new MachiningEquipmentCollisionIndex(nameof(EquipmentMember.ToolCollidable)));
            BindCollisionIndices();
        }

        /// <summary>
        /// Checks the collision pairs at the present pose of the chain.
        /// </summary>
        /// <param name="spindleIdle">True while the spindle has not turned: the cutter touching the workpiece is then a collision too.</param>
        /// <returns>Flags per collidable and pair and the worst flag; null when there is no chain or the check did not run.</returns>
        public MechCollisionResult Detect(bool spindleIdle, IProgress<IMessage> progress = null)
            => DetectCore(spindleIdle, progress, null);

        /// <summary>
        /// As <see cref="Detect"/>, with the tool parts (holder and cutter) moved by <paramref name="toolTransform"/> in their own frames.
        /// </summary>
        public MechCollisionResult DetectWithToolTransform(bool spindleIdle, mat4d_t toolTransform)
            => DetectCore(spindleIdle, null, (pair, matAB) =>
                IsToolPart(pair.IndexB.Key) ? toolTransform * matAB
                : IsToolPart(pair.IndexA.Key) ? matAB * toolTransform.GetInverse()
                : matAB);

        /// <summary>Makes every pair be checked again, and the cutter's collision form be rebuilt.</summary>
        public void ResetCollisionFlags()
        {
            cutterCollidable = default;
            CollisionIndexPairs.ResetCollisionFlags();
            if (idlePair != null) idlePair.CollisionFlag = CollisionFlag.NA;
        }

        /// <summary>True for a pair of rigid parts, one that does not involve the workpiece (whose form changes while it is cut).</summary>
        public static bool IsHardPair(CollisionIndexPair pair)
            => pair.IndexA.Key != nameof(EquipmentMember.WorkpieceCollidable) && pair.IndexB.Key != nameof(EquipmentMember.WorkpieceCollidable);

        private static bool IsToolPart(string key) => key is nameof(EquipmentMember.Tool) or nameof(EquipmentMember.ToolCollidable);

        private MechCollisionResult DetectCore(bool spindleIdle, IProgress<IMessage> progress, Func<CollisionIndexPair, mat4d_t, mat4d_t> warmingTransform)
        {
            var root = MachiningChain?.GetAnchor();
            if (root == null)
                return null;
            if (idlePair == null)
                Evaluate();
            else
                BindCollisionIndices();
            var pairs = spindleIdle ? [.. CollisionIndexPairs, idlePair] : CollisionIndexPairs.ToList();
            pairs.PrepareCollidableItems(progress);
            if (MechCollisionUtil.DetectPairsBatched(pairs, Asmb, root, pair => !IsHardPair(pair), out var itemToFlag, out var worst, warmingTransform) != 0)
                return null;
            return new MechCollisionResult(itemToFlag, pairs, worst);
        }

        private void BindCollisionIndices()
        {
            foreach (var pair in CollisionIndexPairs.Append(idlePair))
            {
                bool changed = false;
                foreach (var index in new[] { pair.IndexA, pair.IndexB }.OfType<MachiningEquipmentCollisionIndex>())
                {
                    var (anchor, collidable) = Resolve(index.Key);
                    if (ReferenceEquals(anchor, index.Anchor) && ReferenceEquals(collidable, index.Collidable))
                        continue;
                    index.Anchor = anchor;
                    index.Collidable = collidable;
                    changed = true;
                }
                if (changed)
                    pair.CollisionFlag = CollisionFlag.NA;
            }
        }

        private (Anchor, ICollidable) Resolve(string key)
        {
            var chain = MachiningChain;
            Anchor anchor;
            switch (key)
            {
                case nameof(EquipmentMember.ToolMount):
                    anchor = chain?.GetToolMount()?.GetAnchor();
                    break;
                case nameof(EquipmentMember.Tool):
                    return MachiningTool?.Holder is { } holder ? (holder.GetCollidableAnchor(), holder) : default;
                case nameof(EquipmentMember.ToolCollidable):
                    return MachiningTool?.Cutter is { } cutter ? (cutter.CutterTip, GetCutterCollidable(cutter)) : default;
                case nameof(EquipmentMember.WorkpieceMount):
                    return Fixture is { } fixture ? (fixture.GetCollidableAnchor(), fixture) : default;
                case nameof(EquipmentMember.WorkpieceCollidable):
                    return (Workpiece?.GeomAnchor, WorkpieceCollidable ?? GetWorkpieceSolid());
                default:
                    anchor = chain?.GetAsmb()?.DescendantAnchors().FirstOrDefault(a => a.Name == key);
                    break;
            }
            if (anchor == null)
                return default;
            return (anchor, chain.GetAnchorToSolidDictionary()?.GetValueOrDefault(anchor));
        }

        /// <summary>The cutter's parts in the frame of its tip, as one collidable.</summary>
        private ICollidable GetCutterCollidable(ICutter cutter)
        {
            if (ReferenceEquals(cutterCollidable.Cutter, cutter))
                return cutterCollidable.Collidable;
            var tip = cutter.CutterTip;
            var toolAsmb = MachiningTool.GetAsmb();
            var tris = new List<tri3d_t>();
            foreach (var leaf in cutter.GetAnchoredCollidables().OfType<IAnchoredCollidableLeaf>())
            {
                if (leaf.GetCollidee() is TriTree tree && toolAsmb.TryGetMat4d(tip, leaf.GetCollidableAnchor(), out var mat))
                    tris.AddRange(tree.Tris.Select(t => new tri3d_t(t, mat)));
            }
            cutterCollidable = (cutter, new TreeCollidable(new TriTree(tris)));
            return cutterCollidable.Collidable;
        }

        /// <summary>The workpiece's initial geometry as a solid, when no collidable is given for it.</summary>
        private Solid GetWorkpieceSolid()
        {
            var geom = Workpiece?.InitGeom;
            if (!ReferenceEquals(workpieceSolid.Geom, geom))
                workpieceSolid = (geom, geom is IGetStl stl ? new Solid(stl) : null);
            return workpieceSolid.Solid;
        }

        private sealed record TreeCollidable(TriTree Tree) : ICollidable
        {
            public ICollidee GetCollidee() => Tree;
        }
    }
}
