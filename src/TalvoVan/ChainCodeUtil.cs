namespace TalvoVan;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalvoVan.Topo;

public static class ChainCodeUtil
{
    public static Regex TokenRegex => TokenPattern;
    private static readonly Regex TokenPattern = new(@"\[(?:([A-Za-z_]\w*)|())\]");
    public static string[] SplitSegments(string chainCode) => [.. (chainCode??"").Split(";")
        .Select(s => s.Trim()).Where(s => s.Length > 0)];
    public static string JoinSegments(IEnumerable<string> segments) => string.Join(";", segments);

    public static void Seed(string asmbName, string chainCode, out Asmb asmb, out Anchor root) =>
        Seed(asmbName, SplitSegments(chainCode), out asmb, out root);


    public static void Seed(string asmbName, IReadOnlyList<string> segments, out Asmb asmb, out Anchor root)
    {
        if (segments is null || segments.Count == 0) throw new ArgumentException("Chain code is empty; at least one segment is required.");
        var ancList = new List<SegmentNode>();
        var lookFor = new Dictionary<string, SegmentNode>();
        var pendingEdges = new List<(SegmentNode, SegmentNode)>();
        var isPending = new HashSet<(SegmentNode, SegmentNode)>();
        SegmentNode? origin = null;
        // Pass 1: register every named and unnamed anchor (so cross-refs across
        // limb boundaries can resolve) and collect all edges.
        foreach (var segment in segments)
        {
            var chain = new List<SegmentNode>();
            foreach (Match m in TokenRegex.Matches(segment))
            {
                var token = m.Groups[1].Value.Trim();
                if (token.Length == 0)
                {
                    var a = new SegmentNode(); ancList.Add(a); chain.Add(a);
                    continue;
                }
                if (!lookFor.TryGetValue(token, out var existing))
                {
                    existing = new SegmentNode() { Label = token };
                    lookFor.Add(token, existing);
                    ancList.Add(existing);
                }
                chain.Add(existing);
            }
            if (chain.Count == 0) throw new ArgumentException($"Chain-code segment '{segment}' is empty.");
            origin ??= chain[0];
            for (int i = 1; i < chain.Count; i++)
            {
                var u = chain[i - 1];
                var v = chain[i];
                if (u == v) throw new ArgumentException($"Self-edge at anchor {u.Describe}{v.Describe}");
                if (!isPending.Add((u, v))) continue;
                pendingEdges.Add((u, v));
                u.Neighbors.Add(v); v.Neighbors.Add(u);
            }
        }
        // Reachability from origin.
        var visited = new HashSet<SegmentNode> { origin! };
        var stack = new Stack<SegmentNode>(); stack.Push(origin!);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            foreach (var nb in cur.Neighbors)
            {
                if (visited.Add(nb)) stack.Push(nb);
            }
        }
        if (visited.Count != ancList.Count)
        {
            var unreached = ancList.Where(a => !visited.Contains(a));
            throw new ArgumentException($"Chain code has cycle(s): origin {origin!.Describe} cannot reach {string.Join(", ", unreached.Select(a => a.Describe))}");
        }
        // Materialise.
        asmb = new Asmb(asmbName); root = new Anchor(asmb, origin!.Label!); origin.TopoAnchor = root;
        foreach (var a in ancList) a.TopoAnchor ??= new Anchor(asmb, a.Label!);
        var depthCache = ComputeDepth(origin!);
        foreach (var (u, v) in pendingEdges)
        {
            var branch = Branch.Attach(u.TopoAnchor!, v.TopoAnchor!);
            // Name the branch after the deeper of its two endpoints.
            branch.Name = depthCache[u] > depthCache[v] ? u.Label! : v.Label!;
        }
    }

    /// <summary>Distance from origin in the seed graph (single BFS).</summary>
    private static Dictionary<SegmentNode, int> ComputeDepth(SegmentNode origin)
    {
        var d = new Dictionary<SegmentNode, int> { [origin] = 0 };
        var q = new Queue<SegmentNode>(); q.Enqueue(origin);
        while (q.Count > 0)
        {
            var cur = q.Dequeue();
            foreach (var nb in cur.Neighbors)
            {
                if (!d.ContainsKey(nb)) { d[nb] = d[cur] + 1; q.Enqueue(nb); }
            }
        }
        return d;
    }

    /// <summary>Copies transformers, error-term flags and anchor solids from
    /// <paramref name="source"/> onto the branches and anchors of
    /// <paramref name="target"/> that carry a unique matching name.</summary>
    public static void CarryOver(IMechanism? source, Asmb target,
        Dictionary<Anchor, Hi.NcMech.Solids.Solid>? targetAnchorToSolid)
    {
        var sAsmb = source?.GetAsmb();
        if (sAsmb is null || target is null) return;
        var branches = sAsmb.InnerBranches().ToList();
        var byArrowCode = BuildNameMap(branches, b => b.Arrow?.Name);
        var byA2FCode = BuildNameMap(branches, b => b.Name);
        foreach (var nb in target.InnerBranches())
        {
            var aTail = nb.Name ?? nb.Arrow?.Name;
            if (aTail is null) continue;
            if ((byArrowCode.TryGetValue(aTail, out var bb) || byA2FCode.TryGetValue(aTail, out bb)))
            { nb.Transformer = bb.Transformer; nb.IsErrorTerm = bb.IsErrorTerm; }
        }

        if (targetAnchorToSolid is null) return;
        var nameToSolid = (source!.GetAnchorToSolidDictionary() ?? new Dictionary<Anchor, Hi.NcMech.Solids.Solid>(0))
            .Where(kv => !string.IsNullOrEmpty(kv.Key?.Name) && kv.Value is not null)
            .GroupBy(kv => kv.Key.Name!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Value);
        foreach (var a in target.DescendantAnchors())
            if (a.Name is { } nm && nameToSolid.TryGetValue(nm, out var s))
                targetAnchorToSolid[a] = s;
    }

    private static Dictionary<string, Branch> BuildNameMap(List<Branch> branches, Func<Branch, string?> select) =>
        branches.Where(b => b.Transformer is not null && !string.IsNullOrEmpty(select(b)))
            .GroupBy(select).Where(g => g.Key is not null && g.Count() == 1)
            .ToDictionary(g => g.Key!, g => g.First());

    /// <summary>
    /// Derives the chain code of <paramref name="m"/>'s asmb, starting at m's
    /// anchor, with its segments joined into one string.
    /// </summary>
    public static string DeriveChainCode(IMechanism m, Func<IReadOnlyList<Anchor>, int>? limbRank = null) =>
        JoinSegments(DeriveChainCodes(m, limbRank));
    public static string DeriveChainCode(Asmb asmb, Anchor start, IEnumerable<Anchor>? hidden = null,
        Func<IReadOnlyList<Anchor>, int>? limbRank = null) =>
        JoinSegments(DeriveChainCodes(asmb, start, hidden, limbRank));

    public static List<string> DeriveChainCodes(IMechanism m, Func<IReadOnlyList<Anchor>, int>? limbRank = null) =>
        DeriveChainCodes(m?.GetAsmb(), m?.GetAnchor(), null, limbRank);

    /// <summary>
    /// Splits the branches of <paramref name="asmb"/> into maximal directed
    /// paths (fletch to arrow) and emits one segment per path. Paths starting
    /// at <paramref name="start"/> come first, then by <paramref name="limbRank"/>
    /// (lower first), then by the name of their first anchor. Two anchors sharing
    /// a name, or an unnamed anchor emitted more than once, is an
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    /// <param name="asmb">The asmb whose anchors and branches are walked.</param>
    /// <param name="start">Anchor where the walk begins. If <paramref name="start"/>
    /// is absent from <paramref name="asmb"/>, no segments are emitted.</param>
    /// <param name="hidden">Anchor objects to drop before the walk.
    /// Matching is by object reference, not by name.</param>
    /// <param name="limbRank">Optional per-path rank. Lower rank first.</param>
    public static List<string> DeriveChainCodes(Asmb asmb, Anchor start, IEnumerable<Anchor>? hidden = null,
        Func<IReadOnlyList<Anchor>, int>? limbRank = null)
    {
        if (asmb is null || start is null) return [];
        var dagAnchors = asmb.DescendantAnchors().ToHashSet();
        if (hidden is not null) dagAnchors.ExceptWith(hidden);
        if (!dagAnchors.Contains(start)) return [];
        var sameName = dagAnchors.Where(a => !string.IsNullOrEmpty(a.Name)).GroupBy(a => a.Name, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
        if (sameName is not null)
            throw new InvalidOperationException(
                $"Chain-code serialisation saw {sameName.Count()} distinct anchors named '{sameName.Key}'; " +
                "names must be unique per asmb (see mechSyn.txt §7.7).");
        var remainingBranches = dagAnchors
            .SelectMany(a => a.BranchMap.Values)
            .Where(b => dagAnchors.Contains(b.Fletch) && dagAnchors.Contains(b.Arrow))
            .Distinct()
            .OrderBy(b => b.Fletch == start ? 0 : 1)
            .ThenBy(b => b.Fletch.Name ?? "", StringComparer.Ordinal)
            .ThenBy(b => b.Arrow.Name ?? "", StringComparer.Ordinal)
            .ToList();
        var pathArrays = new List<List<Anchor>>();
        while (remainingBranches.Count > 0)
        {
            var firstBranch = remainingBranches.FirstOrDefault(b => b.Fletch == start)
                ?? remainingBranches.FirstOrDefault(b => !remainingBranches.Any(o => o.Arrow == b.Fletch))
                ?? remainingBranches[0];
            var arr = new List<Anchor> { firstBranch.Fletch, firstBranch.Arrow };
            remainingBranches.Remove(firstBranch);
            for (; ; )
            {
                var leafB = arr[^1];
                var continuing = remainingBranches.FirstOrDefault(b => b.Fletch == leafB);
                if (continuing is null) break;
                arr.Add(continuing.Arrow);
                remainingBranches.Remove(continuing);
            }
            pathArrays.Add(arr);
        }
        if (pathArrays.SelectMany(arr => arr).Where(n => string.IsNullOrEmpty(n.Name)).GroupBy(n => n).FirstOrDefault(g => g.Count() > 1) is not null)
            throw new InvalidOperationException(
                "Chain-code serialisation would emit an anchor on more than one leaf branch " +
                "(duplicate emission). Each anchor may appear at most once in a chain code (see mechSyn.txt §7.7).");
        var segments = pathArrays
            .OrderBy((p) => p[0] == start ? 0 : 1)
            .ThenBy(p => limbRank?.Invoke(p) ?? 0)
            .ThenBy(p => p[0].Name ?? "", StringComparer.Ordinal)
            .ToList();
        var strings = segments.Select(p => string.Concat(p.Select(n => $"[{n.Name}]"))).ToList();
        // Prepend the start anchor when no emitted segment begins at it.
        if (segments.Count == 0 || segments[0][0] != start)
            strings.Insert(0, $"[{start.Name}]");
        return strings;
    }

    public static Dictionary<string, Anchor> CodeToAnc(IMechanism m) => CodeToAnc(m?.GetAsmb());

    public static Dictionary<string, Anchor> CodeToAnc(Asmb asmb, IEnumerable<Anchor>? hidden = null)
    {
        var ret = new Dictionary<string, Anchor>();
        HashSet<Anchor> hide = hidden is not null ? [.. hidden] : [];
        foreach (Anchor ancC in asmb?.DescendantAnchors() ?? [])
            if (!hide.Contains(ancC) && !string.IsNullOrEmpty(ancC.Name))
                ret.TryAdd(ancC.Name, ancC);
        return ret;
    }

    /// <summary>
    /// Names of the anchors along the chain from
    /// <paramref name="from"/> to <paramref name="to"/> in <paramref name="asmb"/>.
    /// Returns an empty list if any argument is null or no chain exists.
    /// </summary>
    public static List<string> GetPathCodes(Asmb asmb, Anchor from, Anchor to)
    {
        if (asmb is null || from is null || to is null) return [];
        var path = asmb.GetAnchorChain(from, to);
        return path?.Select(a => a.Name!).ToList() ?? [];
    }

    private sealed class SegmentNode
    {
        public string? Label;
        public Anchor? TopoAnchor;
        public List<SegmentNode> Neighbors => neighbors;
        public string Describe => "[" + Label + "]";
        private readonly List<SegmentNode> neighbors = new();
    }
}
