/*
 * Parses a chain code, such as "[O][Z][C][w];[O][Y][X][B][S][t]", into a graph of named nodes and
 * turns it into a GeneralMechanism. In that mechanism each graph edge becomes a Branch whose
 * transformer follows the farther endpoint's axis letter. Setting ChainCodes rebuilds the
 * mechanism and carries transformers and solids over from the previous one by matching names.
 * Reading ChainCodes walks the mechanism's branches back into rail strings, so parsing and reading
 * must keep the same base-first and naming rules. MakeXmlSource writes the joined code together
 * with the transformers and solids.
 */
using Hi.Geom;
using TalvoVan;
using TalvoVan.Topo;
using Hi.NcMech.Solids;
using System.Collections.Generic;
using System.Linq;

namespace DrameLio.Xyzabc
{
    /// <summary>
    /// An XYZABC chain that is described by a bracketed chain code.
    /// </summary>
    public partial class CodeXyzabcChain : GeneralXyzabcChain
    {
        /// <summary>
        /// The chain code used when none is given.
        /// </summary>
        public const string DefaultChainCode = "[O][Z][C][w];[O][Y][X][B][S][t]";

        /// <summary>
        /// Codes of the two coordinate nodes. CreateTransformer gives both a StaticTranslation, and
        /// the path from the base to [w] decides which axes get negative direction vectors.
        /// </summary>
        private const string Wan = "w";
        private const string Chu = "t";
        private const string CodeX = "X";
        private const string CodeY = "Y";
        private const string CodeZ = "Z";
        private const string CodeA = "A";
        private const string CodeB = "B";
        private const string CodeC = "C";

        /// <summary>
        /// Registers element types required to build a CodeXyzabcChain.
        /// </summary>
        public static void Reg(Common.XmlUtils.XFactory factory = null)
        {
            factory ??= Common.XmlUtils.XFactory.Default;

            // 依赖类型必须先于本类型注册。
            Mech.Topo.DynamicRotation.Reg(factory);
            Mech.Topo.DynamicTranslation.Reg(factory);
            NcMech.Solids.Solid.Reg(factory);

            // TryAdd leaves any existing generator in place, so calling Reg more than once is
            // harmless.
            factory.Generators.TryAdd(
                XName, 
                (xe, baseDir, relFile, progress, args) => new CodeXyzabcChain(xe, baseDir, relFile, progress));
            // Elements named "CommaChainCode" are read by the same constructor, but with a null
            // relative file.
            factory.Generators.TryAdd(
                "CommaChainCode",
                (xe, baseDir, relFile, progress, args) => new CodeXyzabcChain(xe, baseDir, null, progress));
        }

        /// <summary>
        /// Matches one bracketed token whose body holds no brackets and at least one character. "[
        /// ]" matches and trims to an empty code, while "[]" is not matched at all.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Regex
            = new(@"\[([^\[\]]+)\]");

        /// <summary>
        /// Graph node built while parsing. Code is null for an anonymous token, Anchor is filled in
        /// once the mechanism exists, and Neighbors holds undirected adjacency.
        /// </summary>
        private sealed class ChainNode
        {
            public string? Code;
            public Anchor? Anchor;
            private readonly List<ChainNode> neighbors = new();
            public List<ChainNode> Neighbors => this.neighbors;
            public string BracketCode => $"[{this.Code}]";
        }

        /// <summary>
        /// Stays true unless the obsolete constructor sets it. It decides whether the base code
        /// names the mechanism root itself or an anchor under a rotated "Base" root.
        /// </summary>
        private readonly bool isVertical = true;

        private bool IsVertical => this.isVertical;

        /// <summary>
        /// 表示一个通用的Xyzabc链
        /// </summary>
        public CodeXyzabcChain(string chainCode = DefaultChainCode)
            : base(BuildMechanism(SplitChainCodes(chainCode), true, null))
        { }

        /// <summary>
        /// Creates the chain with a legacy orientation flag.
        /// </summary>
        /// <param name="chainCode">The chain code.</param>
        /// <param name="isVertical">true 表示学习M0链式结构为竖直；false 表示学习水平。</param>
        [System.Obsolete("IsVertical is a legacy orientation shim. Author the ground rotation in the GeneralMechanism instead.")]
        public CodeXyzabcChain(string chainCode, bool isVertical)
            : base(BuildMechanism(SplitChainCodes(chainCode), isVertical, null))
        {
            this.isVertical = isVertical;
        }

        /// <summary>
        /// Gets or sets the rails of the chain code; setting rebuilds the mechanism.
        /// </summary>
        public IReadOnlyList<string> ChainCodes
        {
            // Rebuilt from the current anchors on every read, so the result can differ in rail
            // order from the string that was set.
            get => this.BuildChainCodes();
            // The old mechanism is passed as innerMech, so branches and anchors whose names
            // survive keep their transformers and solids.
            set => this.GeneralMechanism = BuildMechanism(
                codes: value ?? throw new System.ArgumentNullException(nameof(value)),
                isVertical: this.IsVertical,
                innerMech: this.GeneralMechanism);
        }

        /// <summary>
        /// 链码
        /// </summary>
        public string ChainCode => string.Join(";", ChainCodes);

        /// <summary>
        /// Splits on ';', trims, and drops blank rails. For example, " [O][Z] ; ;[O][Y] " gives
        /// ["[O][Z]", "[O][Y]"], and null or whitespace gives an empty array, which BuildMechanism
        /// rejects.
        /// </summary>
        private static string[] SplitChainCodes(string? chainCode) =>
            (chainCode ?? string.Empty)
            .Split(';')
            .Select(static x => x.Trim())
            .Where(static f => f.Length > 0)
            .ToArray();

        /// <summary>
        /// Parses the rails into a graph, checks that the graph is connected and holds [w] and [t],
        /// creates one anchor per node, then attaches one branch per edge. When innerMech is given,
        /// it copies transformers and solids across by name.
        /// </summary>
        private static GeneralMechanism BuildMechanism(
            IReadOnlyList<string> codes,
            bool isVertical,
            GeneralMechanism? innerMech)
        {
            if (codes == null || codes.Count == 0)
                throw new System.ArgumentException(@"codes must not be empty.");

            // Parse the rail tuples into a graph.
            List<ChainNode> nodes = new();
            // A named code maps to a single node in every rail, which is how rails are joined. For
            // example, [O] at the head of both default rails is one node.
            Dictionary<string, ChainNode> codeToNode = new(System.StringComparer.Ordinal);
            List<(ChainNode a, ChainNode b)> edges = new();
            // Holds ordered pairs, so a repeat of (x, y) in a later rail adds no second branch or
            // neighbor entry.
            HashSet<(ChainNode a, ChainNode b)> edgeSet = new();
            ChainNode? basicNode = null;

            foreach (string rail in codes)
            {
                List<ChainNode> railNodes = new();

                // Collect all '[...]' tokens in this rail.
                foreach (System.Text.RegularExpressions.Match match in Regex.Matches(rail))
                {
                    // Each blank token becomes its own node and is never shared, so an anonymous
                    // node links only to its rail neighbours.
                    string code = match.Groups[1].Value.Trim();
                    if (code.Length == 0)
                    {
                        ChainNode anonymous = new();
                        nodes.Add(anonymous);
                        railNodes.Add(anonymous);
                        continue;
                    }

                    if (!codeToNode.TryGetValue(code, out ChainNode node))
                    {
                        node = new ChainNode { Code = code };
                        codeToNode.Add(code, node);
                        nodes.Add(node);
                    }

                    railNodes.Add(node);
                }

                // A rail with text but no matching token, such as "X", is rejected here rather
                // than left as an orphan.
                if (railNodes.Count == 0)
                    throw new System.ArgumentException($"code '{rail}' does not contain a valid [code].");

                // The first token of the first rail is the base. BuildChainCodes puts the root
                // rail first so that a round trip keeps the same base.
                basicNode ??= railNodes[0];

                // Link consecutive codes into edges.
                for (int i = 1; i < railNodes.Count; i++)
                {
                    ChainNode x = railNodes[i - 1];
                    ChainNode y = railNodes[i];
                    // Rejects the same node appearing twice in a row, such as "[X][X]", which
                    // would make a branch from an anchor to itself.
                    if (x == y)
                        throw new System.ArgumentException($"invalid repeated code {x.BracketCode}{y.BracketCode}");

                    // The same graph edge can appear in multiple rails.
                    if (edgeSet.Add((x, y)))
                    {
                        edges.Add((x, y));
                        x.Neighbors.Add(y);
                        y.Neighbors.Add(x);
                    }
                }
            }

            // Every rail must be connected to the base.
            HashSet<ChainNode> reachedNodes = new() { basicNode };
            // Depth-first walk over undirected neighbors. Any node it cannot reach is reported as
            // an orphan, with anonymous nodes shown as "[]".
            Stack<ChainNode> stack = new();
            stack.Push(basicNode);

            while (stack.Count > 0)
            {
                ChainNode current = stack.Pop();
                foreach (ChainNode next in current.Neighbors)
                {
                    if (reachedNodes.Add(next))
                        stack.Push(next);
                }
            }

            if (reachedNodes.Count != nodes.Count)
            {
                string nodeNames = string.Join(", ", nodes.Where(f => !reachedNodes.Contains(f)).Select(f => f.BracketCode));
                throw new System.ArgumentException(
                    $"codes are not fully connected to the base code '{basicNode.BracketCode}'. Orphan codes: {nodeNames}");
            }

            // FindNode throws only when require is true, so here only [w] and [t] must exist; the
            // axis lookups that follow only return a node or null.
            ChainNode wan = FindNode(nodes, Wan, $"Invalid chain code. The coordinate code (2nd/3rd rail last code) must be '[{Wan}]'.", true);
            ChainNode chu = FindNode(nodes, Chu, $"Invalid chain code. The coordinate code (2nd/3rd rail first code) must be '[{Chu}]'.", true);
            FindNode(nodes, CodeX, $"Invalid chain code. Missing the base code '[{CodeX}]'.");
            FindNode(nodes, CodeY, $"Invalid chain code. Missing the base code '[{CodeY}]'.");
            FindNode(nodes, CodeZ, $"Invalid chain code. Missing the base code '[{CodeZ}]'.");
            FindNode(nodes, CodeA, $"Invalid chain code. Missing the base code '[{CodeA}]'.");
            FindNode(nodes, CodeB, $"Invalid chain code. Missing the base code '[{CodeB}]'.");
            FindNode(nodes, CodeC, $"Invalid chain code. Missing the base code '[{CodeC}]'.");

            // Build the graph-only mechanism.
            GeneralMechanism mech = new();

            // In the vertical layout the root anchor is the base node itself. Otherwise the base
            // hangs under a root named "Base" through a fixed freeform built from a π/2 rotation
            // about X and a π rotation about Z.
            if (isVertical)
            {
                mech.Root.Name = basicNode.Code;
                basicNode.Anchor = mech.Root;
            }
            else
            {
                mech.Root.Name = "Base";

                basicNode.Anchor = new Anchor(mech.Asmb, basicNode.Code);
                var matBase = new Mat4d(new Vec3d(1, 0, 0), System.Math.PI / 2);
                matBase *= new Mat4d(new Vec3d(0, 0, 1), System.Math.PI);
                Branch.Attach(mech.Root, basicNode.Anchor, new StaticFreeform(matBase)).Name = basicNode.Code;
            }

            // Create the remaining graph anchors.
            foreach (ChainNode f in nodes)
            {
                // Every node other than the base gets a fresh anchor, named by its code or left
                // unnamed for anonymous tokens.
                if (f.Anchor == null)
                    f.Anchor = new Anchor(mech.Asmb, f.Code);
            }

            // Nodes on the path from the base to [w], both ends included. With the default code
            // this is {O, Z, C, w}, so Z and C get negative axes while Y, X and B stay positive.
            HashSet<ChainNode> doF = FindPath(basicNode, wan);
            // BFS hop counts from the base. The connectivity check above ensures that every edge
            // endpoint has an entry.
            Dictionary<ChainNode, int> codeToGraphIndex = ComputeDistances(basicNode);
            foreach ((ChainNode a, ChainNode b) in edges)
            {
                // The endpoint farther from the base owns the branch; on a tie it is b. For edge
                // (O, Z), O is 0 and Z is 1, so the branch is named "Z" and gets
                // DynamicTranslation (0, 0, -1).
                ChainNode visibleOwner = codeToGraphIndex[a] > codeToGraphIndex[b] ? a : b;
                // A null result, as for [S], [O] or an anonymous owner, attaches the branch
                // without a transformer.
                ITransformer? ndf = CreateTransformer(visibleOwner, doF, wan, chu);
                Branch branch = ndf == null
                    ? Branch.Attach(a.Anchor, b.Anchor)
                    : Branch.Attach(a.Anchor, b.Anchor, ndf);
                branch.Name = visibleOwner.Code;
            }

            // Carries the previous mechanism's state over to matching names. Branches with no
            // match keep the transformers just created.
            if (innerMech != null)
            {
                List<Branch> branches = innerMech.Asmb.InnerBranches().ToList();
                // Lookups by arrow name and by branch name. Only names that are unique in the old
                // mechanism take part, so ambiguous names transfer nothing.
                Dictionary<string, ITransformer> branchTransformers = MapTransformersByName(branches, f => f.Arrow?.Name);
                Dictionary<string, ITransformer> branchTransformers2 = MapTransformersByName(branches, f => f.Name);

                foreach (Branch branch in mech.Asmb.InnerBranches())
                {
                    // New branches are always named after their owner code, so the arrow name is
                    // used only when that code is null.
                    string? name = branch.Name ?? branch.Arrow?.Name;
                    if (name == null)
                        continue;

                    // The arrow-name map is tried first and the branch-name map second. The
                    // transformer found replaces the freshly created one.
                    if (branchTransformers.TryGetValue(name, out ITransformer? transformer) ||
                        branchTransformers2.TryGetValue(name, out transformer))
                    {
                        branch.Transformer = transformer;
                    }
                }

                // Solids are keyed by anchor name. Names held by more than one old anchor, and
                // entries with a null solid, are skipped.
                Dictionary<string, Solid> codeToSolid = innerMech
                    .AnchorToSolid
                    .Where(static f => !string.IsNullOrEmpty(f.Key?.Name) && f.Value != null)
                    .GroupBy(static f => f.Key!.Name!)
                    .Where(static f => f.Count() == 1)
                    .ToDictionary(static f => f.Key, static f => f.First().Value);
                foreach (Anchor anchor in mech.Asmb.DescendantAnchors())
                {
                    if (anchor.Name != null && codeToSolid.TryGetValue(anchor.Name, out Solid? solid))
                        mech.AnchorToSolid[anchor] = solid;
                }
            }
            return mech;
        }

        /// <summary>
        /// Breadth-first search that returns the hop count of each node reached from start. Nodes
        /// that cannot be reached get no entry.
        /// </summary>
        private static Dictionary<ChainNode, int> ComputeDistances(ChainNode start)
        {
            Dictionary<ChainNode, int> distances = new() { [start] = 0 };
            Queue<ChainNode> queue = new();
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                ChainNode current = queue.Dequeue();
                foreach (ChainNode next in current.Neighbors)
                {
                    if (!distances.ContainsKey(next))
                    {
                        distances[next] = distances[current] + 1;
                        queue.Enqueue(next);
                    }
                }
            }
            return distances;
        }

        /// <summary>
        /// Breadth-first search that records each node's parent and stops once end is dequeued. It
        /// then walks parents back from end, so the set holds both end and start.
        /// </summary>
        private static HashSet<ChainNode> FindPath(ChainNode start, ChainNode end)
        {
            // The graph is a tree, so one BFS recovers the unique start->end path.
            Dictionary<ChainNode, ChainNode?> parents = new() { [start] = null };
            Queue<ChainNode> queue = new();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                ChainNode current = queue.Dequeue();
                if (current == end)
                    break;

                foreach (ChainNode next in current.Neighbors)
                {
                    if (!parents.ContainsKey(next))
                    {
                        parents[next] = current;
                        queue.Enqueue(next);
                    }
                }
            }

            HashSet<ChainNode> path = new();
            // If end was never reached it has no parent entry, and the result is empty, which
            // leaves every axis sign positive.
            for (ChainNode? current = end; current != null && parents.ContainsKey(current); current = parents[current])
                path.Add(current);
            return path;
        }

        /// <summary>
        /// Groups branches that have a transformer and a non-empty name by nameGetter. It keeps
        /// only groups of exactly one, so a name shared by two branches maps to nothing.
        /// </summary>
        private static Dictionary<string, ITransformer> MapTransformersByName(
            IEnumerable<Branch> branches,
            System.Func<Branch, string?> nameGetter)
        {
            return branches
                .Where(f => f.Transformer != null && !string.IsNullOrEmpty(nameGetter(f)))
                .GroupBy(nameGetter)
                .Where(static f => f.Count() == 1)
                .ToDictionary(static f => f.Key!, static f => f.First().Transformer!);
        }

        /// <summary>
        /// Returns the first node whose code equals code under ordinal comparison. A missing code
        /// returns null unless require is set, in which case it throws with a case hint.
        /// </summary>
        private static ChainNode FindNode(
            List<ChainNode> nodes,
            string code,
            string message,
            bool require = false)
        {
            ChainNode? found = nodes.FirstOrDefault(f => f.Code == code);
            if (found != null || !require)
                return found!;

            // Codes equal to code only when case is ignored. For example, a graph with [W] while
            // [w] is required adds "found similar codes: [W]" to the message.
            string[] similarCodes = nodes
                .Select(static f => f.Code)
                .Where(f => f != null && f != code)
                .Where(f => f!.Equals(code, System.StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToArray()!;

            string hint = similarCodes.Length == 0
                ? string.Empty
                : $" Case-sensitive match missing, but found similar codes: {string.Join(", ", similarCodes.Select(static f => $"[{f}]"))}. Codes are case-sensitive, expected [{code}].";

            throw new System.ArgumentException(
                $"{message} Missing code: [{code}].{hint}");
        }

        /// <summary>
        /// Chooses the transformer for a branch from its owning node. The two coordinate nodes get
        /// a static translation, axis letters get a unit direction along X, Y or Z, and other codes
        /// get null.
        /// </summary>
        private static ITransformer? CreateTransformer(
            ChainNode node,
            HashSet<ChainNode> antagonistPath,
            ChainNode antagonistStart,
            ChainNode antagonistEnd)
        {
            if (node == antagonistStart || node == antagonistEnd)
                return new StaticTranslation();

            // Owners on the base-to-[w] path point their axis the other way. With the default
            // code, C becomes a DynamicRotation about (0, 0, -1).
            double sign = antagonistPath.Contains(node) ? -1 : 1;
            switch (node.Code)
            {
                case CodeX:
                    return new DynamicTranslation(new Vec3d(sign, 0, 0), 0);
                case CodeY:
                    return new DynamicTranslation(new Vec3d(0,sign, 0), 0);
                case CodeZ:
                    return new DynamicTranslation(new Vec3d(0, 0, sign), 0);

                case CodeA:
                    return new DynamicRotation(new Vec3d(sign, 0, 0), 0, null);
                case CodeB:
                    return new DynamicRotation(new Vec3d(0, sign, 0), 0, null);
                case CodeC:
                    return new DynamicRotation(new Vec3d(0, 0, sign), 0, null);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the anchor that plays the base code. In the horizontal layout that is the single
        /// arrow under the "Base" root; otherwise it is the mechanism's anchor.
        /// </summary>
        private Anchor GetCodeRootAnchor()
        {
            Anchor? anchor = this.GetAnchor();
            // A null anchor is returned as it is, and callers treat it as an empty chain.
            if (anchor == null || this.IsVertical)
                return anchor!;

            // If the root has anything other than exactly one branch, the root itself is used.
            List<Branch> rootBranches = anchor.BranchMap.Values.ToList();
            return rootBranches.Count == 1
                ? rootBranches[0].Arrow!
                : anchor;
        }

        // Builds the rails of the chain code from the anchors of the mechanism.
        private List<string> BuildChainCodes()
        {
            // Requires the same base that BuildMechanism picked, so that rails starting at it come
            // first.
            Anchor root = this.GetCodeRootAnchor();
            if (root == null)
                return new();

            // In the horizontal layout the "Base" frame is removed so that it never appears as a
            // code in the rails.
            HashSet<Anchor> anchors = this.GetAsmb()?.DescendantAnchors().ToHashSet()
                ?? new HashSet<Anchor>();
            if (this.GetAnchor() is Anchor frame && frame != root)
                anchors.Remove(frame);

            // Duplicate names are rejected because parsing merges equal codes into one node, so
            // the written code could not rebuild two anchors.
            IGrouping<string, Anchor>? duplicateGroup = anchors
                .Where(f => !string.IsNullOrEmpty(f.Name))
                .GroupBy(f => f.Name!, System.StringComparer.Ordinal)
                .FirstOrDefault(f => f.Count() > 1);
            if (duplicateGroup != null)
            {
                throw new System.InvalidOperationException(
                    $"Duplicate anchor codes exist: {duplicateGroup.Count()} anchors are named '{duplicateGroup.Key}'.");
            }

            // Keeps branches with both ends in the set, once each. Branches leaving root sort
            // first and the rest by fletch and arrow name, which fixes which branch each walk
            // picks.
            List<Branch> branches = anchors
                .SelectMany(f => f.BranchMap.Values)
                .Where(f => anchors.Contains(f.Fletch) && anchors.Contains(f.Arrow))
                .Distinct()
                .OrderBy(f => f.Fletch == root ? 0 : 1)
                .ThenBy(static f => f.Fletch.Name ?? string.Empty, System.StringComparer.Ordinal)
                .ThenBy(static f => f.Arrow.Name ?? string.Empty, System.StringComparer.Ordinal)
                .ToList();
            List<List<Anchor>> paths = new();

            // 链是树，遍历每个连通分支即可把所有支路都转换成路径字符串。
            while (branches.Count > 0)
            {
                // A rail starts at a root branch, else at a branch whose fletch is no remaining
                // arrow (a rail head), else at any branch left. Each branch is used by exactly one
                // rail.
                Branch start = branches.FirstOrDefault(f => f.Fletch == root)
                    ?? branches.FirstOrDefault(f => !branches.Any(g => g.Arrow == f.Fletch))
                    ?? branches[0];
                List<Anchor> path = new() { start.Fletch, start.Arrow };
                branches.Remove(start);

                while (true)
                {
                    // Extends the rail through the first remaining branch leaving its last anchor.
                    // With the default code, root O first gives O→Y→X→B→S→t, since "Y" sorts
                    // before "Z", and then O→Z→C→w.
                    Branch? next = branches.FirstOrDefault(f => f.Fletch == path[path.Count - 1]);
                    if (next == null)
                        break;

                    path.Add(next.Arrow!);
                    branches.Remove(next);
                }

                paths.Add(path);
            }

            // An unnamed anchor cannot be shared between rails by text, because each blank token
            // parses to a separate node, so this case throws.
            List<Anchor> repeatedUnnamedAnchors = paths
                .SelectMany(f => f)
                .Where(f => string.IsNullOrEmpty(f.Name))
                .GroupBy(f => f)
                .Where(f => f.Count() > 1)
                .SelectMany(f => f)
                .ToList();
            if (repeatedUnnamedAnchors.FirstOrDefault() != null)
                throw new System.InvalidOperationException("Unnamed anchor error.");
            // Rails starting at the root come first, then rails carrying the
            // coordinate codes, for a stable XML order.
            List<List<Anchor>> sortedPaths = paths
                .OrderBy(f => f[0] == root ? 0 : 1)
                .ThenBy(static f => f.Any(static a => HasCode(a, Wan)) ? 0
                    : f.Any(static a => HasCode(a, Chu)) ? 1
                    : 2)
                .ThenBy(static f => f[0].Name ?? string.Empty, System.StringComparer.Ordinal)
                .ToList();
            List<string> codes = sortedPaths.Select(static f => string.Concat(f.Select(static a => $"[{a.Name}]"))).ToList();
            // When no rail begins at root, a one-token rail "[root]" is put first so that parsing
            // picks root as the base again.
            if (sortedPaths.Count == 0 || sortedPaths[0][0] != root)
                codes.Insert(0, $"[{root.Name}]");
            return codes;
        }

        private static bool HasCode(Anchor anchor, string code) => anchor.Name == code;

        /// <summary>
        /// Missing or unparsable values give true, since a failed TryParse leaves false and the
        /// non-short-circuit '|' with true wins. "False" gives false.
        /// </summary>
        private static bool ReadIsVertical(System.Xml.Linq.XElement xe) =>
            !bool.TryParse(xe.Element("IsVertical")?.Value, out bool isVertical) | isVertical;

        /// <summary>
        /// This is the element name of a CodeXyzabcChain
        /// </summary>
        public static string XName => nameof(CodeXyzabcChain);

        /// <summary>
        /// Writes the chain code, the orientation flag, the transformers and the solids to XML.
        /// </summary>
        /// <param name="baseDirectory">The base directory.</param>
        /// <param name="relFile">The file relative to the base directory.</param>
        /// <param name="exhibitionOnly">Whether only exhibition data is written.</param>
        /// <returns>The XML element of this chain.</returns>
        public override System.Xml.Linq.XElement MakeXmlSource(string? baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Child objects are written with this directory and a null relative file.
            string baseDir = Common.PathUtils.PathUtil.GetFileDirectory(baseDirectory, relFile);

            // ChainCodes is written as the single joined string, and IsVertical is written as its
            // bool text. A null transformer leaves its element empty.
            System.Xml.Linq.XElement result = new(XName,
                new System.Xml.Linq.XElement(nameof(this.ChainCodes), ChainCode),
                new System.Xml.Linq.XElement(nameof(this.IsVertical), this.IsVertical),

                new System.Xml.Linq.XElement(nameof(this.TransformerX),
                    this.TransformerX?.MakeXmlSource(baseDir, null, exhibitionOnly)),

                new System.Xml.Linq.XElement(nameof(this.TransformerY),
                    this.TransformerY?.MakeXmlSource(baseDir, null, exhibitionOnly)),

                new System.Xml.Linq.XElement(nameof(this.TransformerZ),
                    this.TransformerZ?.MakeXmlSource(baseDir, null, exhibitionOnly)),

                new System.Xml.Linq.XElement(nameof(this.TransformerA),
                    this.TransformerA?.MakeXmlSource(baseDir, null, exhibitionOnly)),

                new System.Xml.Linq.XElement(nameof(this.TransformerB),
                    this.TransformerB?.MakeXmlSource(baseDir, null, exhibitionOnly)),

                new System.Xml.Linq.XElement(nameof(this.TransformerC),
                    this.TransformerC?.MakeXmlSource(baseDir, null, exhibitionOnly)),

                new System.Xml.Linq.XElement(nameof(this.ToolBuckleTransformer),
                    ((Common.XmlUtils.IMakeXmlSource)this.ToolBuckleTransformer)?.MakeXmlSource(baseDir, null, exhibitionOnly)),

                new System.Xml.Linq.XElement(nameof(this.TableBuckleTransformer), 
                    ((Common.XmlUtils.IMakeXmlSource)this.TableBuckleTransformer)?.MakeXmlSource(baseDir, null, exhibitionOnly)),

                new System.Xml.Linq.XElement(nameof(this.AnchorToSolid),
                    from f in this.AnchorToSolid
                    where !string.IsNullOrEmpty(f.Key?.Name)
                    select new System.Xml.Linq.XElement(
                        "Item",
                        new System.Xml.Linq.XAttribute("Anchor", f.Key.Name!),
                        f.Value?.MakeXmlSource(baseDir, null, exhibitionOnly))));
            return result;
        }

        /// <summary>
        /// 第一轴固定件，又称链条起始
        /// </summary>
        public Anchor ChainBegin => this.GetTableBuckle()?.GetAnchor()!;

        /// <summary>
        /// 最后一轴的固定件， 又称链条末端
        /// </summary>
        public Anchor ChainEnd => this.GetToolBuckle()?.GetAnchor()!;

        /// <summary>
        /// Root anchor of this Chain.
        /// </summary>
        public Anchor RootAnchor => this.GetAnchor()!;

        /// <summary>
        /// Maps each anchor code to its anchor.
        /// </summary>
        public Dictionary<string, Anchor> CodeToAnc
        {
            get
            {
                // Built again on each read, so changes to the result do not reach the mechanism.
                Dictionary<string, Anchor> result = new();
                // The horizontal "Base" frame is left out, so only chain codes appear as keys.
                Anchor? basicFrame = this.IsVertical ? null : this.GetAnchor();

                foreach (Anchor anchor in this.GetAsmb()?.DescendantAnchors() ?? new List<Anchor>())
                {
                    // Unnamed anchors are skipped, and with repeated names the first anchor found
                    // is kept.
                    if (anchor != basicFrame && !string.IsNullOrEmpty(anchor.Name))
                        result.TryAdd(anchor.Name!, anchor);
                }
                return result;
            }
        }

        /// <summary>
        /// Anchor codes along the chain from the code root to the chain begin.
        /// </summary>
        public List<string> ComponentCodes_O2W => this.GetCodesTo(ChainBegin); 

        /// <summary>
        /// Anchor codes along the chain from the code root to the chain end.
        /// </summary>
        public List<string> ComponentCodes_O2T => this.GetCodesTo(ChainEnd);

        /// <summary>
        /// Names of the anchors on the assembly's chain from the code root to terminal. The result
        /// is empty when either end or the chain is null.
        /// </summary>
        private List<string> GetCodesTo(Anchor terminal)
        {
            Anchor root = this.GetCodeRootAnchor();
            if (root == null || terminal == null)
                return new();

            // Unnamed anchors on the chain appear as null entries.
            return this.GetAsmb()?.GetAnchorChain(root, terminal)?.Select(f => f.Name)?.ToList()
                ?? new List<string>();
        }

        /// <summary>
        /// Gets or sets the anchor-to-solid assignments of the mechanism;
        /// setting copies the given entries.
        /// </summary>
        public Dictionary<Anchor, Solid> AnchorToSolid
        {
            get
            {
                // Returns the mechanism's own dictionary, so edits to it act on the mechanism
                // directly.
                return this.GetAnchorToSolidDictionary();
            }
            set
            {
                Dictionary<Anchor, Solid> dictionary = this.GetAnchorToSolidDictionary();
                // Assigning the same dictionary is a no-op, because Clear would otherwise empty
                // the source before it is copied.
                if (dictionary == null || object.ReferenceEquals(dictionary, value))
                    return;

                // Replaces the contents in place, and a null value leaves the mapping empty.
                dictionary.Clear();
                if (value != null)
                {
                    foreach (KeyValuePair<Anchor, Solid> item in value)
                        dictionary.Add(item.Key, item.Value);
                }
            }
        }
    }
}
