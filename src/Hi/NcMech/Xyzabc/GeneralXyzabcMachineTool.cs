/*
 * Models a machine tool with X, Y, Z, A, B and C axes, a spindle, and table and tool mounts over a
 * closed-chain topology of an Asmb with anchors, branches and a map from anchors to solids. The
 * topology comes from one of several sources: empty defaults, explicit arguments, a chain code, or
 * one of several XML layouts. Once Asmb, Root and AnchorToSolid are set, the mounts, axes and
 * spindle are resolved from that topology, either by name or by XML references. Spindle resolution
 * runs after the tool mount and the six axes are resolved, because it reads them. Collision index
 * pairs are then generated from those roles or read from XML. Display and bounding-box expansion
 * both draw on the same anchor-to-solid map.
 */
using App.Localization;
using Hi.Collision;
using Hi.Coloring;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Disp.Treat;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Solids;
using DrameLio.Xyzabc;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Hi.NcMech.Xyzabc;

/// <summary>
/// <see cref="IXyzabcMachineTool"/> 的通用六轴数控机床实现。
/// </summary>
/// <remarks>
/// <para>
/// <b>碰撞索引对。</b>
/// 从 XML 载入时，若配置要求自动生成，则根据拓扑生成碰撞索引对并写入 <c>CollisionIndexPairs</c>；
/// 也可以随时调用 <c>GenerateCollisionIndexPairs</c> 重新生成。
/// </para>
/// </remarks>
public class GeneralXyzabcMachineTool : IXyzabcMachineTool, IMachiningChain, IMechanism, ITopo, IGetAsmb, IGetTopoIndex,
    IGetAnchor, IGetAnchoredDisplayeeList, IGetAnchorToSolidDictionary, IMakeXmlSource, IXyzabcAxes, IDisplayee,
    IExpandToBox3d, INameNote, IGetCollisionIndexPairs
{
    #region 持久化

    /// <summary>
    /// 默认拼装体名称。
    /// </summary>
    public const string DefaultAsmbName = "GeneralXyzabcMachineTool";

    /// <summary>
    /// XML 元素名。
    /// </summary>
    public static string XName = StringTable.CachedText4749();

    /// <summary>
    /// 通用机构的名称。
    /// </summary>
    private const string GeneralMechanismName = "GeneralMechanism";

    /// <summary>
    /// 向指定工厂注册本类型及其内部组件的生成器。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        // When no factory is given, the generators are added to the shared XFactory.Default
        // registry.
        factory ??= XFactory.Default;

        // The component generators are registered here as well, so that the nested topology,
        // transformer, solid and collision-pair elements the constructors read can be produced
        // from the same factory.
        GeneralMechanism.Reg(factory);
        TransformerUtil.Reg(factory);
        DynamicRotation.Reg(factory);
        DynamicTranslation.Reg(factory);
        Solid.Reg(factory);
        CollisionIndexPair.Reg(factory);
        // TryAdd leaves any generator already stored under a name in place, so calling Reg again
        // or after a custom registration never replaces it. These first three names all go to the
        // XML constructor.
        factory.Generators.TryAdd(XName,
            (src, baseDirectory, relFile, progress, args) => new GeneralXyzabcMachineTool(src, baseDirectory, progress));
        factory.Generators.TryAdd(StringTable.aTt(),
            (src, baseDirectory, relFile, progress, args) => new GeneralXyzabcMachineTool(src, baseDirectory, progress));
        factory.Generators.TryAdd(StringTable.aTU(),
            (src, baseDirectory, relFile, progress, args) => new GeneralXyzabcMachineTool(src, baseDirectory, progress));
        // These names go to the legacy path instead, which builds a chain-code or linked-mechanism
        // machine with automatic collision-pair generation switched off.
        factory.Generators.TryAdd(StringTable.aTu(),
            (src, baseDirectory, relFile, progress, args) => FromLegacyChainElement(src, baseDirectory, relFile, progress));
        factory.Generators.TryAdd(StringTable.aTV(),
            (src, baseDirectory, relFile, progress, args) => FromLegacyChainElement(src, baseDirectory, relFile, progress));
        // This name passes null for relFile, so a chain code loaded through it resolves its
        // transformer and solid files against baseDirectory alone.
        factory.Generators.TryAdd(StringTable.aTv(),
            (src, baseDirectory, relFile, progress, args) => FromLegacyChainElement(src, baseDirectory, null, progress));
    }

    #endregion


    #region 属性

    /// <summary>
    /// Backing fields for the roles. The loading methods write them directly, skipping the
    /// validating setters, because the candidates are drawn from the current Asmb's own lists
    /// anyway.
    /// </summary>
    private Anchor? _tableMount;
    private Anchor? _toolMount;
    private Branch? _axisX;
    private Branch? _axisY;
    private Branch? _axisZ;
    private Branch? _axisA;
    private Branch? _axisB;
    private Branch? _axisC;
    private Branch? _spindle;

    /// <summary>
    /// 闭链拓扑根节点。
    /// </summary>
    public Asmb? Asmb { get; private set; }

    /// <summary>
    /// 闭链拓扑根锚点。
    /// </summary>
    public Anchor? Root { get; private set; }

    /// <summary>
    /// 锚点的几何体映射字典。
    /// </summary>
    public Dictionary<Anchor, Solid?>? AnchorToSolid { get; private set; }

    /// <summary>
    /// 工件基准锚。
    /// </summary>
    public Anchor? TableMount
    {
        get => _tableMount;
        // Any non-null value must be among the current Asmb's descendant anchors, or
        // ValidateAnchor throws. Null clears the role.
        set => _tableMount = ValidateAnchor(value, StringTable.arx());
    }

    /// <summary>
    /// 工具基准锚。
    /// </summary>
    public Anchor? ToolMount
    {
        get => _toolMount;
        set => _toolMount = ValidateAnchor(value, StringTable.asR());
    }

    /// <summary>
    /// X 轴，用于平动轴（线性轴）。
    /// </summary>
    public Branch? AxisX
    {
        get => _axisX;
        // Any non-null value must be one of the current Asmb's inner branches, or ValidateBranch
        // throws. Null clears the axis.
        set => _axisX = ValidateBranch(value, StringTable.MI());
    }

    /// <summary>
    /// Y 轴，用于平动轴（线性轴）。
    /// </summary>
    public Branch? AxisY
    {
        get => _axisY;
        set => _axisY = ValidateBranch(value, StringTable.Mi());
    }

    /// <summary>
    /// Z 轴，用于平动轴（线性轴）。
    /// </summary>
    public Branch? AxisZ
    {
        get => _axisZ;
        set => _axisZ = ValidateBranch(value, StringTable.MJ());
    }

    /// <summary>
    /// A 轴，用于转动轴（摆动轴）。
    /// </summary>
    public Branch? AxisA
    {
        get => _axisA;
        set => _axisA = ValidateBranch(value, StringTable.Mj());
    }

    /// <summary>
    /// B 轴，用于转动轴（摆动轴）。
    /// </summary>
    public Branch? AxisB
    {
        get => _axisB;
        set => _axisB = ValidateBranch(value, StringTable.MK());
    }

    /// <summary>
    /// C 轴，用于转动轴（摆动轴）。
    /// </summary>
    public Branch? AxisC
    {
        get => _axisC;
        set => _axisC = ValidateBranch(value, StringTable.Mk());
    }

    /// <summary>
    /// 主轴。
    /// </summary>
    public Branch? Spindle
    {
        get => _spindle;
        set => _spindle = ValidateBranch(value, StringTable.ML());
    }

    /// <summary>
    /// 校验锚点是否属于本类型的拓扑树。
    /// </summary>
    /// <param name="anchor">待校验的锚点。</param>
    /// <param name="role">锚点角色名，用于在错误消息中定位。</param>
    /// <returns>校验通过后的锚点，允许为 <c>null</c>（表示清空关联）。</returns>
    /// <exception cref="ArgumentException">锚点不属于本类型的拓扑树。</exception>
    private Anchor? ValidateAnchor(Anchor? anchor, string role)
    {
        if (anchor is not null)
        {
            // When Asmb is null, every non-null anchor is rejected. Membership is a linear scan
            // over the enumerated descendants on each set.
            if (Asmb is null || !Asmb.DescendantAnchors().Contains(anchor))
            {
                // The message joins the anchor name, the assembly name and the role. The second
                // argument is the parameter name reported by the exception.
                throw new ArgumentException(
                    $"{StringTable.aRv() + anchor.Name + StringTable.aTW() + Asmb?.Name + StringTable.aRw() + role + StringTable.CachedText18()}",
                    StringTable.aRX());
            }
        }
        return anchor;
    }

    /// <summary>
    /// 校验分支是否属于本类型的拓扑树。
    /// </summary>
    /// <param name="branch">待校验的分支。</param>
    /// <param name="role">分支角色名，用于在错误消息中定位。</param>
    /// <returns>校验通过后的分支，允许为 <c>null</c>（表示清空关联）。</returns>
    /// <exception cref="ArgumentException">分支不属于本类型的拓扑树。</exception>
    private Branch? ValidateBranch(Branch? branch, string role)
    {
        if (branch is not null)
        {
            // Same rule as ValidateAnchor, but checked against the inner branches. With no Asmb,
            // any non-null branch fails.
            if (Asmb is null || !Asmb.InnerBranches().Contains(branch))
            {
                throw new ArgumentException(
                    $"{StringTable.aTw() + branch.ToLinkString() + StringTable.aTW() + Asmb?.Name + StringTable.aRw() + role + StringTable.CachedText18()}",
                    StringTable.aTX());
            }
        }
        return branch;
    }
    #endregion
    #region 便捷获取

    /// <summary>
    /// 主轴与工具轴的位置容差。
    /// </summary>
    private const double PositionTolerance = 1e-3;

    /// <summary>
    /// 主轴与工具轴的方向容差。
    /// </summary>
    private const double NormalTolerance = 1e-6;

    /// <summary>
    /// X 轴的动态平动变换链接对象。
    /// </summary>
    public DynamicTranslation? TransformerX => AxisX?.Transformer as DynamicTranslation;

    /// <summary>
    /// Y 轴的动态平动变换链接对象。
    /// </summary>
    public DynamicTranslation? TransformerY => AxisY?.Transformer as DynamicTranslation;

    /// <summary>
    /// Z 轴的动态平动变换链接对象。
    /// </summary>
    public DynamicTranslation? TransformerZ => AxisZ?.Transformer as DynamicTranslation;

    /// <summary>
    /// A 轴的动态转动变换链接对象。
    /// </summary>
    public DynamicRotation? TransformerA => AxisA?.Transformer as DynamicRotation;

    /// <summary>
    /// B 轴的动态转动变换链接对象。
    /// </summary>
    public DynamicRotation? TransformerB => AxisB?.Transformer as DynamicRotation;

    /// <summary>
    /// C 轴的动态转动变换链接对象。
    /// </summary>
    public DynamicRotation? TransformerC => AxisC?.Transformer as DynamicRotation;

    /// <summary>
    /// 主轴的动态转动变换。
    /// </summary>
    public DynamicRotation? SpindleTransformer => Spindle?.Transformer as DynamicRotation;

    /// <summary>
    /// 主轴的轴向是否沿工具轴。
    /// </summary>
    public bool IsSpindleOnToolAxis() => IsSpindleOnToolAxis(Spindle, ToolMount);

    /// <summary>
    /// 主轴的轴向是否与工具轴的轴向对齐。
    /// </summary>
    /// <param name="spindle">待检测的主轴分支。</param>
    /// <param name="toolMount">工具基准锚。</param>
    /// <returns><c>true</c> 表示主轴的轴向与工具轴的轴向对齐。</returns>
    private static bool IsSpindleOnToolAxis(Branch? spindle, Anchor? toolMount)
    {
        // Only a branch driven by a DynamicRotation has an axis to compare, so any other
        // transformer, or no spindle at all, yields false.
        if (spindle?.Transformer is not DynamicRotation dynamicRotation)
        {
            return false;
        }
        // The arrow anchor of the branch is related to the tool mount, giving a point and a
        // normal. If either anchor is missing or no matrix is found, the check fails.
        if (!TryGetSpindleOnToolAxisToAnchorTransform(spindle, toolMount, out var toolAxisTransform))
        {
            return false;
        }

        // A zero-length axis defines no direction, and normalising it would divide by zero, so it
        // is treated as not aligned.
        var axisLength = dynamicRotation.Axis.Length;
        if (axisLength == 0)
        {
            return false;
        }

        var spindleAxis = dynamicRotation.Axis * (1 / axisLength);

        // 平行度：主轴轴向 × 工具轴向
        var normalizedToolAxis = toolAxisTransform.Normal.GetNormalized();
        // For two unit vectors, the cross product's length equals the sine of the angle between
        // them. An angle of 0.001 rad gives about 1e-3, far above NormalTolerance, so the axes are
        // rejected. Opposite directions give zero and pass.
        var crossNormal = spindleAxis.GetCross(normalizedToolAxis);
        if (crossNormal.Length > NormalTolerance)
        {
            return false;
        }

        // 共线性：(工具轴位置 − 主轴枢轴位置) × 主轴轴向
        var toolPosition = toolAxisTransform.Point - dynamicRotation.Pivot;
        // The length of the offset crossed with the unit axis is the perpendicular distance from
        // the tool point to the spindle line. For an offset of (0.0005, 0, 10) along axis (0, 0,
        // 1), the length is 0.0005, which is within PositionTolerance.
        var crossPosition = toolPosition.GetCross(spindleAxis);

        return crossPosition.Length <= PositionTolerance;
    }

    /// <summary>
    /// 根据主轴与工具锚的相对关系更新主轴旋转轴。
    /// </summary>
    private void SyncSpindleModelFromRuntime()
    {
        // This runs only when a spindle with a DynamicRotation exists and its relation to the tool
        // mount can be solved. Otherwise the spindle model is left untouched.
        var spindleTransformer = SpindleTransformer;
        if (spindleTransformer is null)
        {
            return;
        }

        if (!TryGetSpindleOnToolAxisToAnchorTransform(Spindle, ToolMount, out var runtimeAxis))
        {
            return;
        }

        // The pivot and axis are overwritten with the point and the reversed unit normal of that
        // relation. This places the spindle exactly on the tool axis, so the alignment check
        // passes afterwards.
        spindleTransformer.Pivot = runtimeAxis.Point;
        spindleTransformer.Axis = vec3d_t.Zero - runtimeAxis.Normal.GetNormalized();
    }

    /// <summary>
    /// 尝试获取主轴分支箭头在工具锚点下的变换表达。
    /// </summary>
    /// <param name="branch">主轴分支。</param>
    /// <param name="toolMount">工具锚点。</param>
    /// <param name="toolAxisTransform">输出：用工具锚点坐标表达的轴。</param>
    /// <returns><c>true</c> 表示变换求解成功；数据不完整时返回 <c>false</c>。</returns>
    private static bool TryGetSpindleOnToolAxisToAnchorTransform(Branch? branch, Anchor? toolMount, out dvec3d_t toolAxisTransform)
    {
        toolAxisTransform = default;

        Anchor? spindleAxis = branch?.Arrow;
        if (spindleAxis is null || toolMount is null)
        {
            return false;
        }

        // TryGetMat4d fails when the arrow and the tool mount cannot be related, for example when
        // they are not connected. In that case the caller gets false and a default output.
        if (!spindleAxis.TryGetMat4d(toolMount, out var toolAxisMat4d))
        {
            return false;
        }

        // Only the point-and-normal part of the matrix is kept, because the callers compare
        // positions and directions, not the full frame.
        toolAxisTransform = toolAxisMat4d.Pn;
        return true;
    }

    #endregion
    #region 安装变换

    /// <summary>
    /// 工件基准锚的安装变换。
    /// </summary>
    public IStaticTransformer? TableMountTransformer
    {
        // Reads the transformer of the single branch ending at the table mount. The getter returns
        // null when no such unique branch exists or its transformer is not static.
        get => TryGetBranchTowardsAnchor(TableMount)?.Transformer as IStaticTransformer;
        // Assignment replaces that branch's transformer and throws InvalidOperationException when
        // the table mount is unset or has zero or several incoming branches.
        set => (TryGetBranchTowardsAnchor(TableMount) ?? throw new InvalidOperationException(StringTable.aTx())).Transformer = value;
    }

    /// <summary>
    /// 工具基准锚的安装变换。
    /// </summary>
    public IStaticTransformer? ToolMountTransformer
    {
        get => TryGetBranchTowardsAnchor(ToolMount)?.Transformer as IStaticTransformer;
        // Same rule as for the table mount, applied to the single branch ending at the tool mount.
        set => (TryGetBranchTowardsAnchor(ToolMount) ?? throw new InvalidOperationException(StringTable.aTY())).Transformer = value;
    }

    /// <summary>
    /// 寻找指向给定锚点的分支（必须是唯一的）。
    /// </summary>
    /// <param name="anchor">目标锚点。</param>
    /// <returns>符合条件的分支；不存在或多于一个时返回 <c>null</c>。</returns>
    private static Branch? TryGetBranchTowardsAnchor(Anchor? anchor)
    {
        var map = anchor?.BranchMapInv;
        // Exactly one entry in the inverse branch map is required. Zero or two incoming branches
        // both yield null, so callers cannot tell the two cases apart.
        return map?.Count == 1 ? map.Values.First() : null;
    }
    #endregion
    #region 构造与序列化

    /// <summary>
    /// 赋值拓扑数据，并按名称指派各锚点与各轴。
    /// </summary>
    /// <param name="asmb">闭链拓扑根节点。</param>
    /// <param name="root">闭链拓扑根节点的根锚点。</param>
    /// <param name="anchorToSolid">锚点到几何体的映射字典。</param>
    /// <param name="progress">进度汇报器。</param>
    private void AttachStaticMethods(Asmb? asmb, Anchor? root, Dictionary<Anchor, Solid?>? anchorToSolid, IProgress<IMessage>? progress)
    {
        // The topology must be in place before assignment, because the name lookups read Asmb's
        // anchors and branches.
        Asmb = asmb;
        Root = root;
        AnchorToSolid = anchorToSolid;
        AttachAssignStaticMethods(progress);
    }

    /// <summary>
    /// 按名称指派各锚点与各轴。
    /// </summary>
    /// <param name="progress">进度汇报器。</param>
    private void AttachAssignStaticMethods(IProgress<IMessage>? progress)
    {
        // 按名称查找（先精确匹配，再不区分大小写），命中多个时需要记录一条警告。
        var anchorList = Asmb?.ChildAncs ?? [];

        // Only direct child anchors of Asmb are searched for the mounts. With no Asmb, the list is
        // empty and each lookup reports a missing name.
        _tableMount = PickAnchorByName(anchorList, StringTable.CachedText140(), progress);
        _toolMount = PickAnchorByName(anchorList, StringTable.CachedText142(), progress);

        // 各轴按名称查找分支，命中多个时需要记录一条警告。
        var branchList = Asmb?.InnerBranches().ToList() ?? [];

        // The axes are searched among all inner branches, using the same fixed names that _mcCodes
        // holds.
        _axisX = PickBranchByName(branchList, StringTable.CachedText152(), progress);
        _axisY = PickBranchByName(branchList, StringTable.CachedText153(), progress);
        _axisZ = PickBranchByName(branchList, StringTable.CachedText154(), progress);
        _axisA = PickBranchByName(branchList, StringTable.CachedText155(), progress);
        _axisB = PickBranchByName(branchList, StringTable.CachedText156(), progress);
        _axisC = PickBranchByName(branchList, StringTable.CachedText157(), progress);
        // The spindle is resolved last, because GetSpindleBranch reads _toolMount and all six axis
        // fields to exclude them.
        _spindle = GetSpindleBranch(branchList, progress);
    }

    /// <summary>
    /// 从工具基准锚向上查找主轴支链；
    /// 该支链须为未被各轴占用的动态转动分支且轴向与工具轴对齐，否则返回 <c>null</c>。
    /// </summary>
    /// <param name="branchList">支链表。</param>
    /// <param name="progress">进度汇报器。</param>
    /// <returns>主轴支链。</returns>
    private Branch? GetSpindleBranch(List<Branch> branchList, IProgress<IMessage>? progress)
    {
        // The search walks two branches back from the tool mount. It takes the unique branch into
        // the tool mount, goes to that branch's Fletch anchor, and then takes the unique branch
        // into that anchor as the candidate.
        var fletch = TryGetBranchTowardsAnchor(_toolMount)?.Fletch;
        if (fletch is not null)
        {
            var spindleAxis = TryGetBranchTowardsAnchor(fletch);
            // The candidate must belong to this assembly, must not already serve as one of the six
            // axes, and must rotate dynamically. Otherwise there is no spindle and no warning.
            if (spindleAxis is not null && branchList.Contains(spindleAxis) && spindleAxis != _axisX &&
                spindleAxis != _axisY && spindleAxis != _axisZ && spindleAxis != _axisA && spindleAxis != _axisB &&
                spindleAxis != _axisC && spindleAxis.Transformer is DynamicRotation)
            {
                if (IsSpindleOnToolAxis(spindleAxis, _toolMount))
                {
                    return spindleAxis;
                }
                // A candidate that passes the structural checks but is off the tool axis is
                // rejected with a configuration warning naming its link string.
                progress?.ConfigurationWarningFmt(StringTable.aTy(),
                    FormattableStringFactory.Create(StringTable.aTZ(), spindleAxis.ToLinkString()));
            }
        }
        return null;
    }
    #endregion
    #region XmlSource 加载

    /// <summary>
    /// 按 XML 源中的引用指派各锚点与各轴。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="anchorDictionary">锚点字典。</param>
    /// <param name="branchDictionary">支链字典。</param>
    /// <param name="progress">进度汇报器。</param>
    private void AttachAssignXmlSource(XElement src, Dictionary<Guid, Anchor> anchorDictionary, Dictionary<Guid, Branch> branchDictionary, IProgress<IMessage>? progress)
    {
        // As in the name-based path, the mounts come only from direct child anchors, and the axes
        // come from the inner-branch list.
        var anchorList = Asmb?.ChildAncs ?? [];

        // 配置文件中没有相应元素时从名称查找
        _tableMount = PickAnchorReferenceOrByName(src, ResolveEmitNodeName(src, StringTable.arx(), StringTable.arZ()), StringTable.CachedText140(), anchorDictionary, anchorList, progress);
        // ResolveEmitNodeName lets either a primary or a fallback element name hold each mount
        // reference. When both are absent, the lookup falls back to searching by name.
        _toolMount = PickAnchorReferenceOrByName(src, ResolveEmitNodeName(src, StringTable.asR(), StringTable.asr()), StringTable.CachedText142(), anchorDictionary, anchorList, progress);

        // 配置文件中没有相应元素时从名称查找
        var branchList = Asmb?.InnerBranches().ToList() ?? [];

        // Each axis is read from a reference element named after its role. When that element is
        // absent, the axis is looked up by name instead.
        _axisX = PickBranchReferenceOrByName(src, StringTable.MI(), StringTable.CachedText152(), branchDictionary, branchList, progress);
        _axisY = PickBranchReferenceOrByName(src, StringTable.Mi(), StringTable.CachedText153(), branchDictionary, branchList, progress);
        _axisZ = PickBranchReferenceOrByName(src, StringTable.MJ(), StringTable.CachedText154(), branchDictionary, branchList, progress);
        _axisA = PickBranchReferenceOrByName(src, StringTable.Mj(), StringTable.CachedText155(), branchDictionary, branchList, progress);
        _axisB = PickBranchReferenceOrByName(src, StringTable.MK(), StringTable.CachedText156(), branchDictionary, branchList, progress);
        _axisC = PickBranchReferenceOrByName(src, StringTable.Mk(), StringTable.CachedText157(), branchDictionary, branchList, progress);
        // The spindle is resolved after _toolMount, because PickSpindleReference checks alignment
        // against it.
        _spindle = PickSpindleReference(src, branchDictionary, branchList, progress);
    }

    /// <summary>
    /// 读取主轴引用；配置文件中没有主轴元素时从拓扑查找。
    /// 读到的主轴若轴向与工具轴不对齐，记录一条警告。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="branchDictionary">支链字典。</param>
    /// <param name="branchList">支链列表。</param>
    /// <param name="progress">进度汇报器。</param>
    /// <returns>主轴支链。</returns>
    private Branch? PickSpindleReference(XElement src, Dictionary<Guid, Branch> branchDictionary, List<Branch> branchList, IProgress<IMessage>? progress)
    {
        var element = src.Element(StringTable.ML());
        if (element is null)
        {
            // When there is no spindle element, the spindle is searched for through the topology,
            // as in GetSpindleBranch, which also excludes the axes already assigned.
            return GetSpindleBranch(branchList, progress);
        }

        // When the element exists, only its reference is used. An unresolved reference yields null
        // with no topology search.
        var result = MechanismXml.ReadBranchReference(src, StringTable.ML(), branchDictionary);
        if (result is null)
        {
            var indexElement = element.Element(Branch.IndexXName);
            // A warning is raised only when the element carries an Index child and a progress sink
            // exists. An element without Index fails silently.
            if (indexElement is not null && progress is not null)
            {
                progress.ConfigurationWarningFmt(StringTable.CachedText4731(),
                    FormattableStringFactory.Create(StringTable.CachedText4732(), GetIndexNote(indexElement)));
            }
        }

        // Unlike the topology search, a referenced spindle that is off the tool axis is still
        // returned. It only triggers a warning.
        if (result?.Transformer is DynamicRotation && !IsSpindleOnToolAxis(result, _toolMount) && progress is not null)
        {
            progress.ConfigurationWarningFmt(StringTable.CachedText4733(),
                FormattableStringFactory.Create(StringTable.CachedText4734(), result.ToLinkString()));
        }

        return result;
    }

    /// <summary>
    /// 检查源节点（或回退节点）是否存在。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="primaryName">主节点名。</param>
    /// <param name="fallbackName">回退节点名。</param>
    /// <returns>存在的节点名；都不存在时返回主节点名。</returns>
    private static string ResolveEmitNodeName(XElement src, string primaryName, string fallbackName)
    {
        // For example, when only the fallback element is present, the fallback name is returned.
        // When neither is present, the primary name is returned, and the caller then finds no
        // element and searches by name.
        return src.Element(primaryName) is not null
            ? primaryName
            : (src.Element(fallbackName) is not null ? fallbackName : primaryName);
    }

    /// <summary>
    /// 读取锚点引用（有引用元素时按引用读取，否则按名称查找）。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="elementName">引用元素名。</param>
    /// <param name="nameMatchedRole">按名称匹配时使用的名称（也用于警告消息）。</param>
    /// <param name="anchorDictionary">锚点字典。</param>
    /// <param name="anchorList">锚点列表（按名称查找来源）。</param>
    /// <param name="progress">进度汇报器。</param>
    /// <returns>命中的锚点；未命中时返回 <c>null</c>。</returns>
    private static Anchor? PickAnchorReferenceOrByName(
        XElement src, string elementName, string nameMatchedRole,
        Dictionary<Guid, Anchor> anchorDictionary, HashSet<Anchor> anchorList,
        IProgress<IMessage>? progress)
    {
        var element = src.Element(elementName);
        if (element is null)
        {
            // With no reference element, the anchor is looked up by its role name.
            return PickAnchorByName(anchorList, nameMatchedRole, progress);
        }

        var indexElement = element.Element(Anchor.IndexXName);
        if (indexElement is null)
        {
            // An element without an Index child also falls back to the name lookup.
            return PickAnchorByName(anchorList, nameMatchedRole, progress);
        }

        // Once an Index is present, the reference is final. A miss produces a warning with the
        // role and index note and returns null, without trying the name.
        var result = MechanismXml.ReadAnchorReference(src, elementName, anchorDictionary);
        if (result is null)
        {
            progress?.ConfigurationWarningFmt(StringTable.CachedText4735(),
                FormattableStringFactory.Create(StringTable.CachedText4736(), nameMatchedRole, GetIndexNote(indexElement)));
        }

        return result;
    }

    /// <summary>
    /// 读取支链引用（有引用元素时按引用读取，否则按名称查找）。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="elementName">引用元素名。</param>
    /// <param name="nameMatchedRole">按名称匹配时使用的名称（也用于警告消息）。</param>
    /// <param name="branchDictionary">支链字典。</param>
    /// <param name="branchList">支链列表（按名称查找来源）。</param>
    /// <param name="progress">进度汇报器。</param>
    /// <returns>命中的支链；未命中时返回 <c>null</c>。</returns>
    private static Branch? PickBranchReferenceOrByName(
        XElement src, string elementName, string nameMatchedRole,
        Dictionary<Guid, Branch> branchDictionary, List<Branch> branchList,
        IProgress<IMessage>? progress)
    {
        var element = src.Element(elementName);
        if (element is null)
        {
            // Unlike the anchor version, only a missing element leads to a name lookup. A present
            // element without an Index still goes through ReadBranchReference.
            return PickBranchByName(branchList, nameMatchedRole, progress);
        }

        var result = MechanismXml.ReadBranchReference(src, elementName, branchDictionary);
        if (result is null)
        {
            // The warning for an unresolved reference needs both an Index child and a progress
            // sink.
            var indexElement = element.Element(Branch.IndexXName);
            if (indexElement is not null && progress is not null)
            {
                progress.ConfigurationWarningFmt(StringTable.CachedText4737(),
                    FormattableStringFactory.Create(StringTable.CachedText4738(), nameMatchedRole, GetIndexNote(indexElement)));
            }
        }

        return result;
    }

    /// <summary>
    /// 取 Index 元素的备注属性；缺失时返回默认文本。
    /// </summary>
    /// <param name="element">Index 子元素。</param>
    /// <returns>备注文本或默认文本。</returns>
    private static string GetIndexNote(XElement element)
    {
        // The note attribute labels the unresolved reference in warnings. When it is missing, a
        // fixed default text is used.
        return element.Attribute(StringTable.MT())?.Value ?? StringTable.MG();
    }

    /// <summary>
    /// 按名称挑选锚点（先精确匹配，再不区分大小写）。
    /// </summary>
    /// <param name="anchorList">锚点列表。</param>
    /// <param name="name">名称。</param>
    /// <param name="progress">进度汇报器。</param>
    /// <returns>命中的锚点。</returns>
    private static Anchor? PickAnchorByName(HashSet<Anchor> anchorList, string name, IProgress<IMessage>? progress)
    {
        // An exact match wins immediately and raises no warning. Among several exact matches, the
        // one picked follows the HashSet's enumeration order.
        var exact = anchorList.FirstOrDefault(x => x.Name == name);
        if (exact is not null)
        {
            return exact;
        }

        var caseInsensitive = anchorList.Where(x => x.Name is not null && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // A single case-insensitive hit is accepted, with a warning that shows the found name next
        // to the expected one.
        if (caseInsensitive.Count == 1)
        {
            progress?.ConfigurationWarningFmt(StringTable.CachedText4739(),
                FormattableStringFactory.Create(StringTable.CachedText4740(), caseInsensitive[0].Name, name, name));
            return caseInsensitive[0];
        }

        // Several case-insensitive hits are ambiguous, so none is chosen. For example, "table" and
        // "TABLE" when looking up "Table" both match, their names are listed in the warning, and
        // null is returned.
        if (caseInsensitive.Count > 1)
        {
            var candidates = string.Join(StringTable.CachedText96(), caseInsensitive.Select(x => StringTable.ga() + x.Name + StringTable.CachedText110()));
            progress?.ConfigurationWarningFmt(StringTable.CachedText4741(),
                FormattableStringFactory.Create(StringTable.CachedText4742(), name, candidates));
        }
        else
        {
            // When nothing matches, even ignoring case, the anchor lookup still warns that the
            // name is missing.
            progress?.ConfigurationWarningFmt(StringTable.CachedText4743(),
                FormattableStringFactory.Create(StringTable.CachedText4744(), name));
        }

        return null;
    }

    /// <summary>
    /// 按名称挑选支链（先精确匹配，再不区分大小写）。
    /// </summary>
    /// <param name="branchList">支链列表。</param>
    /// <param name="name">支链名称。</param>
    /// <param name="progress">进度汇报器。</param>
    /// <returns>命中的支链。</returns>
    private static Branch? PickBranchByName(List<Branch> branchList, string name, IProgress<IMessage>? progress)
    {
        // 取列表里最后一个。
        var exact = branchList.LastOrDefault(x => x.Name == name);
        // An exact match returns without any warning.
        if (exact is not null)
        {
            return exact;
        }

        // 取列表里所有名称忽略大小写相同的。
        var caseInsensitive = branchList.Where(x => x.Name is not null && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // A single case-insensitive hit is used, with a warning about the differing case.
        if (caseInsensitive.Count == 1)
        {
            progress?.ConfigurationWarningFmt(StringTable.CachedText4745(),
                FormattableStringFactory.Create(StringTable.CachedText4746(), caseInsensitive[0].Name, name, name));
            return caseInsensitive[0];
        }

        // Two or more case-insensitive hits produce a warning listing all candidates and a null
        // result. When there are no hits, the branch lookup returns null silently, unlike the
        // anchor lookup.
        if (caseInsensitive.Count > 1)
        {
            var candidates = string.Join(StringTable.CachedText96(), caseInsensitive.Select(x => StringTable.ga() + x.Name + StringTable.CachedText110()));
            progress?.ConfigurationWarningFmt(StringTable.CachedText4747(),
                FormattableStringFactory.Create(StringTable.CachedText4748(), name, candidates));
        }

        return null;
    }

    #endregion
    #region 字符编码

    /// <summary>
    /// 是否由遗留链式编码载入。
    /// </summary>
    private bool _faulty;

    /// <summary>
    /// 是否在 XML 载入时自动生成碰撞索引对。
    /// </summary>
    public bool EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded { get; set; } = true;

    /// <summary>
    /// 碰撞索引对集合。
    /// </summary>
    public HashSet<CollisionIndexPair> CollisionIndexPairs { get; } = [];

    /// <summary>
    /// 立即根据当前拓扑与几何体状态重建碰撞索引对。
    /// </summary>
    public void GenerateCollisionIndexPairs()
    {
        // The new pairs are computed before the set is cleared, so an exception during generation
        // leaves the previous pairs intact. The set then keeps one entry per distinct pair.
        var pairs = XyzabcUtil.GenerateCollisionIndexPairs(this);
        CollisionIndexPairs.Clear();
        CollisionIndexPairs.UnionWith(pairs);
    }

    /// <summary>
    /// 运动轴分支的固有编码。
    /// </summary>
    private readonly string[] _mcCodes =
    [
        StringTable.CachedText152(),
        StringTable.CachedText153(),
        StringTable.CachedText154(),
        StringTable.CachedText155(),
        StringTable.CachedText156(),
        StringTable.CachedText157()
    ];

    /// <summary>
    /// 构造空机床。
    /// </summary>
    public GeneralXyzabcMachineTool()
    {
        // The empty machine has a named Asmb with a single root anchor and no solids. All mount,
        // axis and spindle roles remain null.
        Asmb = new Asmb(StringTable.CachedText4749());
        Root = new Anchor(Asmb, StringTable.CachedText166());
        AnchorToSolid = new Dictionary<Anchor, Solid?>();
    }

    /// <summary>
    /// 根据拓扑数据拼装机床。
    /// </summary>
    /// <param name="asmb">闭链拓扑根节点。</param>
    /// <param name="root">闭链拓扑根节点的锚点。</param>
    /// <param name="anchorToSolid">锚点到几何体的映射字典。</param>
    /// <param name="progress">进度汇报器。</param>
    public GeneralXyzabcMachineTool(Asmb asmb, Anchor root, Dictionary<Anchor, Solid?> anchorToSolid, IProgress<IMessage>? progress = null)
    {
        // All three arguments are required, because the role assignment and later topology queries
        // read them without null checks.
        if (asmb is null)
        {
            throw new ArgumentNullException(nameof(asmb));
        }
        if (root is null)
        {
            throw new ArgumentNullException(nameof(root));
        }
        if (anchorToSolid is null)
        {
            throw new ArgumentNullException(nameof(anchorToSolid));
        }
        // The root must lie inside the given assembly, or display and bounding-box code would
        // start from a foreign anchor.
        if (!asmb.DescendantAnchors().Contains(root))
        {
            throw new ArgumentException($"{StringTable.asl() + root.Name + StringTable.asM() + asmb.Name + StringTable.CachedText203()}", nameof(root));
        }

        // The roles are assigned by name. Each ambiguous or near-miss name is reported to progress
        // when one is supplied.
        AttachStaticMethods(asmb, root, anchorToSolid, progress);
    }

    /// <summary>
    /// 根据字符编码拼装机床。
    /// </summary>
    /// <param name="chainCode">
    /// 描述机床拓扑结构的字符编码，
    /// 详见 <see cref="XyzabcChainCodeConvention.Seed"/>。
    /// </param>
    /// <returns>实现了 <see cref="IXyzabcMachineTool"/> 的机床对象。</returns>
    public static GeneralXyzabcMachineTool CreateFromChainCode(
        string chainCode = "[O][Z][C][w];[O][Y][X][B][S][t]")
    {
        // Seed builds the topology from the chain code. Passing null as the existing machine makes
        // it create fresh objects, which the next line assumes are non-null.
        XyzabcChainCodeConvention.Seed(StringTable.CachedText4749(), chainCode, null, out var asmb, out var root, out var anchorToSolid);
        return new(asmb!, root!, anchorToSolid!);
    }

    /// <summary>
    /// 闭链机构段拼接的字符编码列表。
    /// </summary>
    public IReadOnlyList<string> ChainCodes
    {
        // The getter re-derives the segments from the current topology on each read, so it
        // reflects any edits made since loading.
        get => XyzabcChainCodeConvention.DeriveChainCodes(this);
        set
        {
            // Null is rejected before any rebuild, so the existing topology stays intact.
            if (value is null)
            {
                throw new ArgumentNullException(StringTable.CachedText4750());
            }

            // 与外部拓扑相连时不允许重建机构
            if (IsLinkedOutside())
            {
                // Rebuilding is refused while any anchor links to an anchor outside the assembly,
                // because those outside links would be left pointing at the old topology.
                throw new InvalidOperationException(StringTable.CachedText4751());
            }

            // The current assembly name is kept, and this machine is passed to Seed as the
            // existing one. When there is no Asmb, the default name is used.
            XyzabcChainCodeConvention.Seed(Asmb?.Name ?? StringTable.CachedText4749(), value, this, out var asmb, out var root, out var anchorToSolid);
            // The roles are reassigned by name with no progress sink, so lookup warnings are
            // dropped here. The collision index pairs are not regenerated.
            AttachStaticMethods(asmb!, root!, anchorToSolid!, null);
        }
    }

    /// <summary>
    /// 拼接后的字符编码。
    /// </summary>
    public string ChainCode => ChainCodeUtil.JoinSegments(ChainCodes);

    /// <summary>
    /// 编码到锚点的映射。
    /// </summary>
    public Dictionary<string, Anchor> CodeToAnc => ChainCodeUtil.CodeToAnc(this);

    #endregion


    /// <summary>
    /// 是否有锚点与拓扑外的锚点相连。
    /// </summary>
    /// <returns>有锚点与拓扑外的锚点相连时返回 <c>true</c>。</returns>
    private bool IsLinkedOutside()
    {
        // All descendant anchors are gathered into a set, so each neighbour test is a set lookup.
        var all = Asmb?.DescendantAnchors().ToHashSet() ?? [];
        // A single neighbour outside the set is enough to return true. An empty or missing Asmb
        // returns false.
        return all.Any(x => x.NeighborAnchors().Any(y => !all.Contains(y)));
    }

    /// <summary>
    /// 从 XML 构造机床。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="progress">进度汇报器。</param>
    public GeneralXyzabcMachineTool(XElement src, string? baseDirectory, IProgress<IMessage>? progress)
    {
        // The name and note are read first. The loading steps that follow do not touch them.
        this.SetNameNote(src);
        // The topology and roles must be loaded before the collision pairs, because generating
        // pairs needs both mounts resolved.
        LoadFromXElement(src, baseDirectory, progress);
        // When the XML has no collision element, the pair set stays empty, even though automatic
        // generation remains enabled.
        DeserializeCollisionIndexPairs(src, baseDirectory, progress);
    }

    /// <summary>
    /// 载入机构数据。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="progress">进度汇报器。</param>
    private void LoadFromXElement(XElement src, string? baseDirectory, IProgress<IMessage>? progress)
    {
        // The layouts are tried in a fixed order: an inline assembly, a linked mechanism, a nested
        // machine, a chain code, and finally an error fallback. Only the first one present is
        // used.
        if (src.Element(Asmb.XName) != null)
        {
            // 读闭链结构。
            MechanismXml.Read(src, baseDirectory, progress,
                out var asmb, out var root, out var anchorToSolid,
                out var anchorDictionary, out var branchDictionary);
            Asmb = asmb;
            Root = root;
            AnchorToSolid = anchorToSolid;
            // The reference dictionaries from MechanismXml.Read let role elements point at anchors
            // and branches by Guid.
            AttachAssignXmlSource(src, anchorDictionary, branchDictionary, progress);
        }
        else if (src.Element(StringTable.ask()) is { } elementMechanism)
        {
            // 外联 Mechanism。
            LoadLinkedMechanism(elementMechanism, baseDirectory, progress);
        }
        else if (src.Element(StringTable.aTv()) is { } elementMachine)
        {
            // The nested element is built through the factory as a full machine, possibly loaded
            // from another file, whose relative path is returned.
            var machine = XFactory.GenByChild<GeneralXyzabcMachineTool>(elementMachine, baseDirectory, out var relativeFile, progress);
            if (machine is null)
            {
                AttachGeneralXyzabcMachineToolAsDefault(progress);
            }
            else
            {
                // The nested machine's topology objects are adopted, so its role fields can be
                // copied over directly.
                Asmb = machine.Asmb;
                Root = machine.Root;
                AnchorToSolid = machine.AnchorToSolid;
                AttachAssignExistingMachine(machine);
                // STL paths that were relative to the nested file are rewritten to be relative to
                // baseDirectory.
                RefreshRelativeStlFilePaths(baseDirectory, relativeFile);
                // A nested machine built from a chain code reads its solids again, from this outer
                // element.
                if (machine._faulty)
                {
                    // 由遗留链式编码载入的机床，另行读取实体。
                    LoadLegacySolids(src, baseDirectory, progress);
                }
            }
        }
        else if (src.Element(StringTable.CachedText4752()) is not null)
        {
            // 链式编码。
            LoadChainCode(src, baseDirectory, null, progress);
        }
        else
        {
            // No known layout was found, so an empty machine is set up and a configuration error
            // is reported.
            AttachGeneralXyzabcMachineToolAsDefault(progress);
        }
    }

    /// <summary>
    /// 加载外联 Mechanism 文件。
    /// </summary>
    /// <param name="mechanismElement">Mechanism XML 元素。</param>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="progress">进度汇报器。</param>
    private void LoadLinkedMechanism(XElement mechanismElement, string? baseDirectory, IProgress<IMessage>? progress)
    {
        // The mechanism may live in another file. Its relative path is kept for rewriting the STL
        // paths.
        var linkedMechanism = XFactory.GenByChild<GeneralMechanism>(mechanismElement, baseDirectory, out var relativeFile, progress);
        if (linkedMechanism is null)
        {
            // When the linked mechanism cannot be produced, the machine falls back to the empty
            // default with a configuration error.
            AttachGeneralXyzabcMachineToolAsDefault(progress);
            return;
        }

        // A linked mechanism carries no role references, so all roles are assigned by name.
        AttachStaticMethods(linkedMechanism.Asmb, linkedMechanism.Root, linkedMechanism.AnchorToSolid, progress);
        RefreshRelativeStlFilePaths(baseDirectory, relativeFile);
    }

    /// <summary>
    /// 把每个 <see cref="StlFile"/> 的相对路径（<see cref="StlFile.SourceFile"/>）
    /// 改写为相对于基准目录的正斜线路径。
    /// 绝对路径与空路径不受影响。
    /// </summary>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="relativeFile">外联配置文件的相对路径。</param>
    private void RefreshRelativeStlFilePaths(string? baseDirectory, string? relativeFile)
    {
        // When no relative directory can be found, or it is the base itself, the paths are left
        // unchanged.
        var relative = ResolveRelativeStlDirectory(baseDirectory, relativeFile);
        if (relative is null)
        {
            return;
        }

        // Each StlFile is reached through every solid's geometry. Null solids and geometries
        // without STL sources contribute nothing.
        foreach (var stl in AnchorToSolid!.Values.SelectMany(x => GetStlFiles(x?.Geom)))
        {
            // Empty and rooted paths are skipped. Only relative ones get the relative directory
            // prefixed, and are then normalised to forward slashes.
            if (!string.IsNullOrEmpty(stl.SourceFile) && !Path.IsPathRooted(stl.SourceFile))
            {
                stl.SourceFile = PathUtil.NormalizeToForwardSlash(PathUtil.Combine(relative, stl.SourceFile));
            }
        }
    }

    /// <summary>
    /// 求外联配置文件所在目录相对于基准目录的路径。
    /// </summary>
    /// <param name="configDir">基准目录。</param>
    /// <param name="filePath">外联配置文件的相对路径。</param>
    /// <returns>相对路径；无法求得或与基准目录相同时返回 <c>null</c>。</returns>
    private static string? ResolveRelativeStlDirectory(string? configDir, string? filePath)
    {
        // Both a base directory and a file path are needed to compute a relative location.
        if (string.IsNullOrEmpty(configDir) || string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        var policy = PathPolicy.Current;
        string? dirPhysical = default;
        PathRefusal refusal = default;
        // The current path policy can refuse the combination outright, in which case there is
        // nothing to rewrite.
        if (!policy.TryResolve(configDir, filePath, default, out dirPhysical, out refusal))
        {
            return null;
        }

        // While the resolved path does not exist on disk, the base is moved up one directory at a
        // time and resolution is retried. The loop stops with null when no parent remains.
        var probe = configDir;
        while (dirPhysical is null || !Path.Exists(dirPhysical))
        {
            // 目录路径碰到根了，不给报错。
            probe = Path.GetDirectoryName(probe);
            if (string.IsNullOrEmpty(probe))
            {
                return null;
            }

            // The return value of this retry is not checked. The loop condition alone decides
            // whether the new path is usable.
            policy.TryResolve(probe, filePath, default, out dirPhysical, out refusal);
        }

        // The resolved path names the linked file, so its directory is what the STL paths were
        // relative to.
        var anchoredRootDirectory = Path.GetDirectoryName(dirPhysical);
        var relative = Path.GetRelativePath(Path.GetFullPath(configDir), anchoredRootDirectory!);
        // A result equal to this fixed text means no prefix is needed, so null is returned.
        if (relative == StringTable.CachedText18())
        {
            return null;
        }

        return relative;
    }

    /// <summary>
    /// 展开几何体中所有的 <see cref="StlFile"/>。
    /// </summary>
    /// <param name="geom">几何体。</param>
    /// <returns>几何体包含的 STL 文件。</returns>
    private static IEnumerable<StlFile> GetStlFiles(object? geom)
    {
        // Transformation wrappers are unwrapped recursively, and combinations are flattened
        // through their STL sources. Any other geometry, including null, yields nothing.
        return geom switch
        {
            StlFile stlFile => new[] { stlFile },
            TransformationGeom transformationGeom => GetStlFiles(transformationGeom.Geom),
            GeomCombination combination => combination.StlSources?.SelectMany(GetStlFiles) ?? Enumerable.Empty<StlFile>(),
            _ => Enumerable.Empty<StlFile>()
        };
    }

    /// <summary>
    /// 配置无效时改用空机床，并报告配置错误。
    /// </summary>
    /// <param name="progress">进度汇报器。</param>
    private void AttachGeneralXyzabcMachineToolAsDefault(IProgress<IMessage>? progress)
    {
        // The default topology matches the parameterless constructor: a named Asmb, one root
        // anchor and an empty solid map.
        Asmb = new Asmb(StringTable.CachedText4749());
        Root = new Anchor(Asmb, StringTable.CachedText166());
        AnchorToSolid = new Dictionary<Anchor, Solid?>();
        // Unlike the name lookups, this is reported as a configuration error, because the whole
        // machine definition is missing.
        progress?.ConfigurationErrorFmt(StringTable.CachedText4753(),
            FormattableStringFactory.Create(StringTable.CachedText4754()));
    }

    /// <summary>
    /// 沿用另一台机床的各锚点与各轴指派。
    /// </summary>
    /// <param name="machine">来源机床。</param>
    private void AttachAssignExistingMachine(GeneralXyzabcMachineTool machine)
    {
        // The role references are valid here only because the caller has already taken the same
        // Asmb, Root and solid map from the source machine.
        _tableMount = machine._tableMount;
        _toolMount = machine._toolMount;
        _axisX = machine._axisX;
        _axisY = machine._axisY;
        _axisZ = machine._axisZ;
        _axisA = machine._axisA;
        _axisB = machine._axisB;
        _axisC = machine._axisC;
        _spindle = machine._spindle;
    }

    /// <summary>
    /// 读取遗留格式中的实体，并重建锚点到几何体的映射。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="progress">进度汇报器。</param>
    private void LoadLegacySolids(XElement src, string? baseDirectory, IProgress<IMessage>? progress)
    {
        // Each MN child becomes a solid keyed by its Nf attribute. ToDictionary throws on
        // duplicate keys, and a missing attribute fails at the null-forgiving access.
        var solidDictionary = src.Element(StringTable.Mm())?
            .Elements(StringTable.MN()).ToDictionary(
                x => x.Attribute(StringTable.Nf())!.Value, x => XFactory.GenByChild<Solid>(x, baseDirectory, progress)!);
        // When there is no solid list, the existing anchor-to-solid map is kept unchanged.
        if (solidDictionary is null)
        {
            return;
        }

        // The map is cleared first, so solids taken from the nested machine are replaced rather
        // than merged.
        AnchorToSolid!.Clear();
        XyzabcUtil.BuildAnchorToSolid(AnchorToSolid, Asmb!.DescendantAnchors(), solidDictionary);
    }

    /// <summary>
    /// 从遗留链式元素构造机床。
    /// </summary>
    /// <param name="src">遗留 XML 元素。</param>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="relFile">源文件的相对路径。</param>
    /// <param name="progress">进度汇报器。</param>
    /// <returns>构造出的机床。</returns>
    public static GeneralXyzabcMachineTool FromLegacyChainElement(XElement src, string? baseDirectory, string? relFile, IProgress<IMessage>? progress)
    {
        // The private constructor leaves the topology unset until one of the loaders below fills
        // it. Automatic pair generation is off, and no collision pairs are read on this path.
        var machine = new GeneralXyzabcMachineTool(true) { EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded = false };
        // Elements with this name carry a linked mechanism child, which is assumed to exist. All
        // other legacy names hold a chain code.
        if (src.Name.LocalName == StringTable.aTu())
        {
            machine.LoadLinkedMechanism(src.Element(StringTable.ask())!, baseDirectory, progress);
        }
        else
        {
            machine.LoadChainCode(src, baseDirectory, relFile, progress);
        }
        return machine;
    }

    /// <summary>
    /// 构造未初始化的机床，供遗留格式载入使用。
    /// </summary>
    /// <param name="uninitialized">仅用于区分重载。</param>
    private GeneralXyzabcMachineTool(bool uninitialized)
    {
    }

    /// <summary>
    /// 读取链式编码块，拼装闭链机构并读入各轴变换与实体。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="relFile">源文件的相对路径。</param>
    /// <param name="progress">进度汇报器。</param>
    private void LoadChainCode(XElement src, string? baseDirectory, string? relFile, IProgress<IMessage>? progress)
    {
        // The chain-code element is required here. LoadFromXElement checks for it before calling
        // this method, but FromLegacyChainElement does not.
        var chainCode = src.Element(StringTable.CachedText4752())!.Value;
        // The text is split into segments and seeded as a fresh topology named with the mechanism
        // element name.
        XyzabcChainCodeConvention.Seed(StringTable.ask(), ChainCodeUtil.SplitSegments(chainCode), null, out var asmb, out var root, out var anchorToSolid);
        Asmb = asmb;
        Root = root;
        AnchorToSolid = anchorToSolid;
        // The flag tells a wrapping XML load to re-read solids from the outer element.
        _faulty = true;
        // The roles must be assigned before the overrides below, because each override goes
        // through an axis transformer or a mount branch.
        AttachAssignStaticMethods(progress);
        // The transformer and solid files are resolved against the directory of the source file,
        // when one is given.
        var baseDir = PathUtil.GetFileDirectory(baseDirectory, relFile);

        // 读入各轴与安装变换，有值时才覆盖。
        var translationX = XFactory.GenByChild<DynamicTranslation>(src.Element(StringTable.CachedText4755()), baseDir, progress);
        if (translationX != null)
        {
            // Set copies the loaded parameters into the existing transformer. Nothing happens when
            // the axis is missing or its transformer is of another type.
            TransformerX?.Set(translationX);
        }
        var translationY = XFactory.GenByChild<DynamicTranslation>(src.Element(StringTable.CachedText4756()), baseDir, progress);
        if (translationY != null)
        {
            TransformerY?.Set(translationY);
        }
        var translationZ = XFactory.GenByChild<DynamicTranslation>(src.Element(StringTable.CachedText4757()), baseDir, progress);
        if (translationZ != null)
        {
            TransformerZ?.Set(translationZ);
        }
        var rotationA = XFactory.GenByChild<DynamicRotation>(src.Element(StringTable.CachedText4758()), baseDir, progress);
        if (rotationA != null)
        {
            TransformerA?.Set(rotationA);
        }
        var rotationB = XFactory.GenByChild<DynamicRotation>(src.Element(StringTable.CachedText4759()), baseDir, progress);
        if (rotationB != null)
        {
            TransformerB?.Set(rotationB);
        }
        var rotationC = XFactory.GenByChild<DynamicRotation>(src.Element(StringTable.CachedText4760()), baseDir, progress);
        if (rotationC != null)
        {
            TransformerC?.Set(rotationC);
        }
        var toolMountTransformer = XFactory.GenByChild<IStaticTransformer>(src.Element(StringTable.CachedText4761()), baseDir, progress);
        if (toolMountTransformer != null)
        {
            // This goes through the setter, which throws when the tool mount has no unique
            // incoming branch.
            ToolMountTransformer = toolMountTransformer;
        }
        var tableMountTransformer = XFactory.GenByChild<IStaticTransformer>(src.Element(StringTable.CachedText4762()), baseDir, progress);
        if (tableMountTransformer != null)
        {
            TableMountTransformer = tableMountTransformer;
        }

        // This must come after the mount overrides, because the spindle pivot and axis are
        // recomputed from the spindle's position relative to the tool mount.
        SyncSpindleModelFromRuntime();

        // 有实体文件路径。
        var solidDictionary = src.Element(StringTable.Mm())?
            .Elements(StringTable.MN()).ToDictionary(
                x => x.Attribute(StringTable.Nf())!.Value, x => XFactory.GenByChild<Solid>(x, baseDir, progress)!);
        // Unlike LoadLegacySolids, the map is not cleared here, so these solids are added to
        // whatever the seeding produced.
        if (solidDictionary is not null)
        {
            XyzabcUtil.BuildAnchorToSolid(AnchorToSolid, Asmb!.DescendantAnchors(), solidDictionary);
        }

        // 标志为 false 时在根部追加一个恒定变换分支。
        if (bool.TryParse(src.Element(StringTable.CachedText4763())?.Value, out var sequenceInversion) && !sequenceInversion)
        {
            // This step runs only when the flag parses as false. A missing, unparsable or true
            // value leaves the root as it is.
            var storedRoot = Root;
            // A new root anchor is placed above the old one, so the whole chain now hangs below a
            // fixed transform.
            Root = new(Asmb!, StringTable.apA());

            // The fixed transform combines a quarter turn built on axis (1, 0, 0) with a half turn
            // built on axis (0, 0, 1), multiplied in that order.
            var transform = new mat4d_t(new vec3d_t(1, 0, 0), Math.PI * 0.5) * new mat4d_t(new vec3d_t(0, 0, 1), Math.PI);
            var branch = Branch.Attach(Root, storedRoot!, new StaticFreeform(transform));
            // The new branch takes the old root's name, so lookups by that name still find the
            // link at the top of the chain.
            branch.Name = storedRoot!.Name;
        }
    }
    /// <summary>
    /// 读取碰撞索引对设置。
    /// </summary>
    /// <param name="src">机构 XML 源。</param>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="progress">进度汇报器。</param>
    private void DeserializeCollisionIndexPairs(XElement src, string? baseDirectory, IProgress<IMessage>? progress)
    {
        // Without a collision element, both the flag and the pair set are left as they are.
        var collisionElement = src.Element(StringTable.CachedText4764());
        if (collisionElement == null)
        {
            return;
        }

        // bool.Parse throws FormatException on text other than true or false. A missing attribute,
        // or a false value, selects reading the stored pairs instead.
        if (collisionElement.Attribute(StringTable.CachedText4765()) != null &&
            bool.Parse(collisionElement.Attribute(StringTable.CachedText4765())!.Value))
        {
            // 允许自动生成时，根据当前拓扑生成碰撞索引对。
            EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded = true;
            // The table mount is checked first, so when both mounts are missing, only the table
            // mount's role name is reported.
            string? errorMessage = TableMount is null
                ? StringTable.CachedText140()
                : ToolMount is null
                    ? StringTable.CachedText142()
                    : null;
            // Pairs are generated only when both mounts are resolved. Otherwise the set stays
            // empty and a warning names the missing mount.
            if (errorMessage is null)
            {
                CollisionIndexPairs.UnionWith(XyzabcUtil.GenerateCollisionIndexPairs(this));
            }
            else if (progress is not null)
            {
                progress.ConfigurationWarningFmt(StringTable.CachedText4766(),
                    FormattableStringFactory.Create(StringTable.CachedText4767(), errorMessage));
            }
        }
        else
        {
            // 读取配置文件中的碰撞索引对。
            EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded = false;
            // Each child element becomes a pair, with this machine passed as a construction
            // argument. The pairs are added to the set rather than replacing it.
            CollisionIndexPairs.UnionWith(collisionElement.Elements().Select(x =>
                XFactory.Gen<CollisionIndexPair>(x, baseDirectory, progress, true, new object[] { this })!));
        }
    }


    #region IMakeXmlSource

    /// <summary>
    /// 构造机构 XML 元素。
    /// </summary>
    /// <param name="baseDirectory">基准目录。</param>
    /// <param name="relFile">相对文件路径。</param>
    /// <param name="exhibitionOnly">是否仅用于展示。</param>
    /// <returns>构造出的机构 XML 元素。</returns>
    public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
    {
        // The element name is the static XName, followed by the name and note elements.
        var src = new XElement(XName, this.GetNameNoteXElementList());
        // The topology is written first, so that the reference elements that follow can point into
        // it.
        MechanismXml.Write(src, this, baseDirectory, exhibitionOnly);

        // 写各锚点与各轴的引用。
        MechanismXml.WriteAnchorReference(src, StringTable.arx(), TableMount, true);
        // The mounts are always written under their primary names, so a file read through a
        // fallback name is saved back under the primary one.
        MechanismXml.WriteAnchorReference(src, StringTable.asR(), ToolMount, true);
        MechanismXml.WriteBranchReference(src, StringTable.MI(), AxisX, true);
        MechanismXml.WriteBranchReference(src, StringTable.Mi(), AxisY, true);
        MechanismXml.WriteBranchReference(src, StringTable.MJ(), AxisZ, true);
        MechanismXml.WriteBranchReference(src, StringTable.Mj(), AxisA, true);
        MechanismXml.WriteBranchReference(src, StringTable.MK(), AxisB, true);
        MechanismXml.WriteBranchReference(src, StringTable.Mk(), AxisC, true);
        // Unassigned roles are passed as null, and how they are written is left to MechanismXml.
        MechanismXml.WriteBranchReference(src, StringTable.ML(), Spindle, true);

        // 写碰撞索引对设置。
        if (EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded)
        {
            // 允许自动生成碰撞索引对时，不序列化具体碰撞索引对数据
            src.Add(new XElement(StringTable.CachedText4764(), new XAttribute(StringTable.CachedText4765(), EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded)));
        }
        else
        {
            // 否则序列化碰撞索引对
            src.Add(new XElement(StringTable.CachedText4764(),
                new XAttribute(StringTable.CachedText4765(), EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded),
                CollisionIndexPairs.Select(x => x.MakeXmlSource(baseDirectory, null, exhibitionOnly)).ToArray()));
        }
        // With automatic generation on, only the flag is stored, so reading the file back
        // regenerates the pairs from the topology rather than restoring any manual edits.
        return src;
    }
    #region INameNote

    /// <summary>
    /// 名称。
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// 备注。
    /// </summary>
    public string? Note { get; set; }
    #endregion


    #endregion


    #region IGetAsmb

    /// <summary>
    /// 获取闭链拓扑根节点。
    /// </summary>
    public Asmb? GetAsmb() => Asmb;

    /// <summary>
    /// 获取闭链拓扑根锚点。
    /// </summary>
    public Anchor? GetAnchor() => Root;

    /// <summary>
    /// 获取锚点到几何体的映射字典。
    /// </summary>
    public Dictionary<Anchor, Solid?>? GetAnchorToSolidDictionary() => AnchorToSolid;

    #endregion


    #region IXyzabcAxes

    /// <summary>
    /// 获取工件基准锚。
    /// </summary>
    public IGetAnchor? GetTableMount() => TableMount;

    /// <summary>
    /// 获取工具基准锚。
    /// </summary>
    public IGetAnchor? GetToolMount() => ToolMount;

    /// <summary>
    /// 获取 X 轴的动态平动变换。
    /// </summary>
    public DynamicTranslation? GetTransformerX() => TransformerX;

    /// <summary>
    /// 获取 Y 轴的动态平动变换。
    /// </summary>
    public DynamicTranslation? GetTransformerY() => TransformerY;

    /// <summary>
    /// 获取 Z 轴的动态平动变换。
    /// </summary>
    public DynamicTranslation? GetTransformerZ() => TransformerZ;

    /// <summary>
    /// 获取 A 轴的动态转动变换。
    /// </summary>
    public DynamicRotation? GetTransformerA() => TransformerA;

    /// <summary>
    /// 获取 B 轴的动态转动变换。
    /// </summary>
    public DynamicRotation? GetTransformerB() => TransformerB;

    /// <summary>
    /// 获取 C 轴的动态转动变换。
    /// </summary>
    public DynamicRotation? GetTransformerC() => TransformerC;

    /// <summary>
    /// 获取主轴的动态转动变换。
    /// </summary>
    public DynamicRotation? GetSpindleTransformer() => SpindleTransformer;

    #endregion


    #region IXyzabcMachineTool

    /// <summary>
    /// 机床各轴的控制器代码标志字符数组。
    /// </summary>
    public string[] McCodes => _mcCodes;

    /// <summary>
    /// 机床各轴的动态变换数组，
    /// 顺序与各轴的控制器代码标志字符数组一致，
    /// 数组中没有给值（等于 <c>null</c>）的表示无此轴。
    /// </summary>
    public IDynamicRegular?[] McTransformers => [TransformerX, TransformerY, TransformerZ, TransformerA, TransformerB, TransformerC];

    #endregion


    #region IGeomCollisionDetectable

    /// <summary>
    /// 获取碰撞检测索引对。
    /// </summary>
    /// <returns>碰撞检测索引对的可枚举对象。</returns>
    public IEnumerable<CollisionIndexPair> GetCollisionIndexPairs() => CollisionIndexPairs;
    #endregion


    #region IDisplayee

    /// <summary>
    /// 获取需要显示的锚定几何体列表。
    /// </summary>
    /// <returns>需要显示的几何体的锚定显示表。</returns>
    public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
    {
        // Anchors without a solid are skipped. A solid without its own colour gets one derived
        // from the anchor's Guid, so the same anchor keeps the same colour across calls.
        return AnchorToSolid?.Where(x => x.Value != null).
            Select(x => (IAnchoredDisplayee)new AnchoredDisplayee(x.Key,
                new RgbWrapper(x.Value!, x.Value!.Rgb ?? ColorUtil.GetGloomyColor(x.Key.Guid, 0.5, 0.7)))).ToList() ?? [];
    }

    /// <summary>
    /// 显示模型。
    /// </summary>
    /// <param name="bind">显示绑定器。</param>
    public void Display(Bind bind)
    {
        if (Asmb is not null)
        {
            // Nothing is drawn without an assembly. The display starts from Root with the solids
            // listed above.
            Asmb.Display(bind, Root, [.. GetAnchoredDisplayeeList()]);
        }
    }
    #endregion


    #region IGeomlExpandable

    /// <summary>
    /// 把机床的包围盒扩展到 <paramref name="dst"/>。
    /// </summary>
    /// <param name="dst">待扩展的包围盒。</param>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        if (Asmb is null)
        {
            return;
        }
        // The anchors themselves are included alongside the solids, so even anchors without
        // geometry enlarge the box.
        Asmb.ExpandToBox3d(ref dst, Root, [.. Asmb.DescendantAnchors().Select(x => (IAnchoredDisplayee)x), .. GetAnchoredDisplayeeList()]);
    }

    #endregion
}
