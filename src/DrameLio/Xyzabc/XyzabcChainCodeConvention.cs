namespace DrameLio.Xyzabc;

using App.Localization;
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Solids;

/// <summary>
/// XYZABC chain code convention for the XYZABC kinematic chain, in
/// the <c>[leftPrefix][rightPrefix]w;[leftPrefix][rightPrefix]t</c> form.
/// </summary>
public static class XyzabcChainCodeConvention
{
    public const string DefaultChainCode = "[O][Z][C][w];[O][Y][X][B][S][t]";

    /// <summary>XYZABC-specific chain endpoints. <c>w</c> mounts a workpiece on the table; <c>t</c> mounts a
    /// tool on the spindle output. They are kept out of the mechanism-agnostic <see cref="ChainCodeUtil"/>.</summary>
    public const string TableMountWord = "w";
    public const string ToolMountWord = "t";

    public const string SpindleWord = "S";

    public static void Seed(string asmbName, string chainCode, IMechanism? carrySource, out Asmb asmb, out Anchor root, out Dictionary<Anchor, Solid> anchorToSolid) =>
        Seed(asmbName, ChainCodeUtil.SplitSegments(chainCode), carrySource, out asmb, out root, out anchorToSolid);

    public static void Seed(string asmbName, IReadOnlyList<string> segments, IMechanism? carrySource, out Asmb asmb, out Anchor root, out Dictionary<Anchor, Solid> anchorToSolid)
    {
        ChainCodeUtil.Seed(asmbName, segments, out asmb, out root);
        var rightEnd = RequireEndAnchor(asmb, StringTable.CachedText140(), StringTable.CachedText141());
        var leftEnd = RequireEndAnchor(asmb, StringTable.CachedText142(), StringTable.CachedText143());
        var endPath = PathToEnd(root, rightEnd, asmb);
        var codeToAnchor = ChainCodeUtil.CodeToAnc(asmb);
        foreach (var brh in asmb.InnerBranches())
        {
            if (brh.Name is { } name && codeToAnchor.TryGetValue(name, out var anc))
            {
                var tf = BindTransformer(anc, endPath, rightEnd, leftEnd);
                if (tf is not null)
                {
                    brh.Transformer = tf;
                }
            }
        }
        // Carry over Solids keyed by Anchor (both endpoints already exist in asmb).
        // 把旧 Solid 按 Anchor 搬过去（两个端点已在 asmb 中存在）。
        anchorToSolid = [];
        ChainCodeUtil.CarryOver(carrySource, asmb, anchorToSolid);
    }

    /// <summary>
    /// Resolves the end anchor by anchor name; if none is found, throws and lists the anchor names
    /// that differ from it only in case.
    /// 按 anchor 名解析末端 anchor；找不到时抛异常，并列出仅大小写不同的 anchor 名。
    /// </summary>
    private static Anchor RequireEndAnchor(Asmb asmb, string anchorName, string brhName)
    {
        var preferred = asmb.DescendantAnchors().FirstOrDefault(c => c.Name == anchorName);
        if (preferred is not null) return preferred;

        var candidates = asmb.DescendantAnchors()
            .Select(c => c.Name)
            .Where(c => c is not null && c != anchorName && c.Equals(anchorName, StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .ToArray();
        var actual = candidates.Length == 0 ? string.Empty : $"{StringTable.CachedText144()}{string.Join(StringTable.CachedText145(), candidates.Select(c => StringTable.CachedString677() + c + StringTable.CachedText110()))}{StringTable.CachedText135()}{StringTable.CachedText146()}{StringTable.CachedText147()}{anchorName}{StringTable.CachedText148()}";
        throw new ArgumentException($"{StringTable.CachedText149()}{brhName}{StringTable.CachedText150()}{anchorName}{StringTable.CachedText148()}{actual}");
    }

    /// <summary>
    /// Path <paramref name="right"/> → <paramref name="left"/>, BFS.
    /// 沿 <paramref name="right"/> → <paramref name="left"/> 的 anchor 链，BFS。
    /// </summary>
    private static HashSet<Anchor> PathToEnd(Anchor right, Anchor left, Asmb asmb)
    {
        var anchors = asmb.DescendantAnchors().ToHashSet();
        var parent = new Dictionary<Anchor, Anchor?> { [right] = null }; // anc → 发现它的 anc
        var queue = new Queue<Anchor>();
        queue.Enqueue(right);
        while (queue.Count > 0)
        {
            var currAnc = queue.Dequeue();
            if (currAnc == left) break;
            foreach (var nextAnc in currAnc.BranchMap.Keys.Concat(currAnc.BranchMapInv.Keys))
            {
                if (anchors.Contains(nextAnc) && !parent.ContainsKey(nextAnc))
                {
                    parent[nextAnc] = currAnc;
                    queue.Enqueue(nextAnc);
                }
            }
        }
        var path = new HashSet<Anchor>();
        for (var c = (Anchor?)left; c is not null && parent.ContainsKey(c); c = parent[c])
        {
            path.Add(c);
        }
        return path;
    }

    /// <summary>
    /// Picks the prefilled <see cref="ITransformer"/> for new branch <paramref name="newAnc"/>.
    /// 给新分支 <paramref name="newAnc"/> 挑选预填的 <see cref="ITransformer"/>。
    /// </summary>
    private static ITransformer? BindTransformer(Anchor newAnc, HashSet<Anchor> endPath, Anchor rightEnd, Anchor leftEnd)
    {
        if (newAnc == rightEnd || newAnc == leftEnd) return new StaticTranslation(); // 零偏移纯量 anchor

        if (newAnc.Name == StringTable.CachedText151())
        {
            return newAnc.BranchMap.ContainsKey(leftEnd)
                ? new DynamicRotation(new vec3d_t(0, 0, -1))
                : null;
        }

        var sign = endPath.Contains(newAnc) ? -1d : +1d; // anchor 在 end branch 上 -> 轴反向
        return newAnc.Name switch
        {
            var n when n == StringTable.CachedText152() => new DynamicTranslation(new vec3d_t(sign, 0, 0)),
            var n when n == StringTable.CachedText153() => new DynamicTranslation(new vec3d_t(0, sign, 0)),
            var n when n == StringTable.CachedText154() => new DynamicTranslation(new vec3d_t(0, 0, sign)),
            var n when n == StringTable.CachedText155() => new DynamicRotation(new vec3d_t(sign, 0, 0)),
            var n when n == StringTable.CachedText156() => new DynamicRotation(new vec3d_t(0, sign, 0)),
            var n when n == StringTable.CachedText157() => new DynamicRotation(new vec3d_t(0, 0, sign)),
            _ => null,
        };
    }

    /// <summary>Derives the chain code from the mechanism; inverse of <see cref="Seed(string,string,IMechanism?,out Asmb,out Anchor,out Dictionary{Anchor,Solid})"/>'s seed.</summary>
    public static string DeriveChainCode(IMechanism m) => ChainCodeUtil.JoinSegments(DeriveChainCodes(m));

    /// <summary>
    /// Derives the chain codes of the mechanism. A chain holding the table-mount end anchor ranks first,
    /// one holding the tool-mount end anchor next, any other chain last.
    /// 求机构的链码。含工作台端 anchor 的链排第一，含刀具端 anchor 的链其次，其余最后。
    /// </summary>
    public static System.Collections.Generic.List<string> DeriveChainCodes(IMechanism m)
    {
        return ChainCodeUtil.DeriveChainCodes(m, chainPath =>
        {
            bool hasTableEnd = chainPath.Any(a => a.Name == StringTable.CachedText140());
            bool hasToolEnd = chainPath.Any(a => a.Name == StringTable.CachedText142());
            return hasTableEnd ? 0 : hasToolEnd ? 1 : 2;
        });
    }
}
