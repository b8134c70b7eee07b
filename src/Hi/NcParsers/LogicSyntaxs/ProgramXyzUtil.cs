/*
 * Resolves program-coordinate XYZ positions for NC syntax pieces held in a lazy linked list. It
 * walks back from a node to the nearest earlier piece whose EN entry holds a machine vector that
 * is not all NaN, then maps that vector through the inverse of a composed transform.
 * ResolveProgramXyz fills any coordinates a block omits from that last position. GetLastProgramXyz
 * uses the current node's transform unless the current node has a dynamic entry, in which case it
 * uses the earlier node's own transform. Other helpers read XYZ plus rotary components from the EN
 * object with degrees converted to radians, fill missing rotary parts from earlier pieces, and
 * compare rotary values with the previous piece.
 */
using System;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
public static class ProgramXyzUtil
{
    /// <summary>
    /// Returns null when the source has none of the three coordinate values, so a block with no
    /// coordinate words yields no position. Otherwise each missing axis comes from
    /// GetLastProgramXyz. For example, if only the z value 5 is given and the last position is (10,
    /// 20, 0), the result is (10, 20, 5).
    /// </summary>
    public static vec3d_t? ResolveProgramXyz(
        JsonNode xyzSource,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        ISentenceCarrier sentenceCarrier,
        NcDiagnosticProgress diag)
    {
        var j = xyzSource as JsonObject;
        double? reqX = SoftNcUtil.GetParsedDouble(j, StringTable.CachedText152(), sentenceCarrier, diag);
        double? reqY = SoftNcUtil.GetParsedDouble(j, StringTable.CachedText153(), sentenceCarrier, diag);
        double? reqZ = SoftNcUtil.GetParsedDouble(j, StringTable.CachedText154(), sentenceCarrier, diag);
        if (!reqX.HasValue && !reqY.HasValue && !reqZ.HasValue)
        {
            return null;
        }

        // This point is reached only when at least one axis was given, so blocks without
        // coordinates skip the backward walk.
        vec3d_t last = GetLastProgramXyz(syntaxPieceNode);
        double x = reqX.HasValue ? reqX.GetValueOrDefault() : last.X;
        double y = reqY.HasValue ? reqY.GetValueOrDefault() : last.Y;
        double z = reqZ.HasValue ? reqZ.GetValueOrDefault() : last.Z;
        return new vec3d_t(x, y, z);
    }

    /// <summary>
    /// Searches backward from the piece just before node, and the first piece with a usable EN
    /// vector decides the result. Returns the zero vector when node is the list head or when no
    /// earlier piece has such a vector.
    /// </summary>
    public static vec3d_t GetLastProgramXyz(LazyLinkedListNode<SyntaxPiece> node)
    {
        LazyLinkedListNode<SyntaxPiece>? prev = node.Previous;
        if (prev is null)
        {
            return vec3d_t.Zero;
        }

        // This is read once, from the current node and not from the earlier ones. It decides which
        // node's transform is inverted for the machine position that the loop finds.
        bool hasDynamic =
            TransformationUtil.HasDynamicEntry(node.Value.JsonObject);

        foreach (LazyLinkedListNode<SyntaxPiece> n in prev.EnumerateBack())
        {
            vec3d_t? mc = SoftNcUtil.GetMachineStateVec3d(
                n.Value.JsonObject,
                StringTable.EN());
            if (mc is null || mc.GetValueOrDefault().IsAllNaN)
            {
                continue;
            }

            // Without a dynamic entry, the current node's composed transform is applied to the
            // earlier machine position, so the result is expressed in the coordinate system in
            // effect at this node.
            if (!hasDynamic)
            {
                return ComputeProgramXyzByCurrentTransform(
                    node,
                    mc.GetValueOrDefault());
            }

            // With a dynamic entry, the transform stored on the earlier node itself is used. That
            // call re-reads the vector already checked above, so a null result is treated as an
            // error and not skipped.
            vec3d_t? result = ComputeProgramXyzByCorrespondingTransform(n);
            if (result is null)
            {
                throw new InvalidOperationException(
                    StringTable.fc());
            }

            return result.GetValueOrDefault();
        }

        return vec3d_t.Zero;
    }

    /// <summary>
    /// Produces program coordinates by multiplying the machine vector by the inverse of the
    /// composed transform read from currentNode.
    /// </summary>
    public static vec3d_t ComputeProgramXyzByCurrentTransform(
        LazyLinkedListNode<SyntaxPiece> currentNode,
        vec3d_t mc)
    {
        mat4d_t composed =
            TransformationUtil.GetComposedTransform(
                currentNode.Value.JsonObject);
        return mc * composed.GetInverse();
    }

    /// <summary>
    /// Takes both the vector and the transform from the same node. Returns null when that node has
    /// no EN vector, or when the vector is all NaN.
    /// </summary>
    public static vec3d_t? ComputeProgramXyzByCorrespondingTransform(
        LazyLinkedListNode<SyntaxPiece> nodeCarryingMc)
    {
        JsonObject jobj = nodeCarryingMc.Value.JsonObject;
        vec3d_t? mc = SoftNcUtil.GetMachineStateVec3d(
            jobj,
            StringTable.EN());
        if (mc is null || mc.GetValueOrDefault().IsAllNaN)
        {
            return null;
        }

        mat4d_t comp =
            TransformationUtil.GetComposedTransform(jobj);
        return mc.GetValueOrDefault() * comp.GetInverse();
    }

    /// <summary>
    /// Sets <see cref="StringTable.Fq"/> on machine state when a corresponding
    /// coordinate transform exists and the value is missing (in place).
    /// </summary>
    public static void CompleteMcFirstProgramXyz(
        LazyLinkedListNode<SyntaxPiece> node)
    {
        JsonObject jobj = node.Value.JsonObject;
        // An existing value is kept, so repeated calls never overwrite it.
        if (jobj[StringTable.Fq()] is not null)
        {
            return;
        }
        // A missing outer or inner key gives null, which then fails the category check below and
        // leaves the node unchanged.
        string? cat = jobj[StringTable.CachedText294()]?[StringTable.CachedText295()]?
            .GetValue<string>();
        if (cat != StringTable.Ev())
        {
            return;
        }

        vec3d_t? v = ComputeProgramXyzByCorrespondingTransform(node);
        if (v is null)
        {
            return;
        }

        // The value is written onto the node's own object under the Fq key.
        SoftNcUtil.SetVec3d(jobj, StringTable.Fq(), v.GetValueOrDefault());
    }

    /// <summary>
    /// Returns the nearest earlier EN vector that is present and not all NaN, or null when there is
    /// none.
    /// </summary>
    public static vec3d_t? FindPreviousMc(
        this LazyLinkedListNode<SyntaxPiece> node)
    {
        LazyLinkedListNode<SyntaxPiece>? prev = node.Previous;
        if (prev is null)
        {
            return null;
        }

        foreach (LazyLinkedListNode<SyntaxPiece> n in prev.EnumerateBack())
        {
            vec3d_t? mc =
                SoftNcUtil.GetMachineStateVec3d(
                    n.Value.JsonObject,
                    StringTable.EN());
            if (mc is null)
            {
                continue;
            }
            if (mc.GetValueOrDefault().IsAllNaN)
            {
                continue;
            }
            return mc;
        }

        return null;
    }

    /// <summary>
    /// Block (first-in-block) program XYZ: transform MC when possible,
    /// otherwise last program XYZ before this node.
    /// </summary>
    public static vec3d_t? ResolveBlockProgramXyz(
        LazyLinkedListNode<SyntaxPiece> node,
        vec3d_t? prevStored)
    {
        // The node's own transform result takes priority, whatever prevStored holds.
        vec3d_t? byTr = ComputeProgramXyzByCorrespondingTransform(node);
        if (byTr is not null)
        {
            return byTr.GetValueOrDefault();
        }
        // prevStored only decides whether the fallback runs. Its value is not used, because the
        // position is recomputed by GetLastProgramXyz.
        if (prevStored is null)
        {
            return null;
        }
        return GetLastProgramXyz(node);
    }

    /// <summary>
    /// Same backward search as FindPreviousMc, but it reads the vector stored under Fq instead of
    /// EN.
    /// </summary>
    public static vec3d_t? FindPreviousStoredProgramXyz(
        LazyLinkedListNode<SyntaxPiece> node)
    {
        LazyLinkedListNode<SyntaxPiece>? prev = node.Previous;
        if (prev is null)
        {
            return null;
        }

        foreach (LazyLinkedListNode<SyntaxPiece> n in prev.EnumerateBack())
        {
            vec3d_t? xyz =
                SoftNcUtil.GetMachineStateVec3d(
                    n.Value.JsonObject,
                    StringTable.Fq());
            if (xyz is null)
            {
                continue;
            }
            if (xyz.GetValueOrDefault().IsAllNaN)
            {
                continue;
            }
            return xyz;
        }

        return null;
    }

    /// <summary>
    /// The point comes from the nearest earlier piece whose EN object has at least one of the three
    /// linear values. Any rotary component of that piece that is NaN is then looked up further
    /// back, but only for axes in the rotary list.
    /// </summary>
    public static dvec3d_t? FindPreviousMcXyzabc(
        LazyLinkedListNode<SyntaxPiece> node,
        IMachineAxisConfig? axisConfig = null)
    {
        LazyLinkedListNode<SyntaxPiece>? prev = node.Previous;
        if (prev is null)
        {
            return null;
        }

        dvec3d_t? prevMc = null;
        foreach (LazyLinkedListNode<SyntaxPiece> n in prev.EnumerateBack())
        {
            JsonObject? mc = n.Value.JsonObject[StringTable.EN()]?.AsObject();
            if (mc is null)
            {
                continue;
            }
            double? x = SoftNcUtil.GetMachineStateDouble(
                mc, StringTable.CachedText152());
            double? y = SoftNcUtil.GetMachineStateDouble(
                mc, StringTable.CachedText153());
            double? z = SoftNcUtil.GetMachineStateDouble(
                mc, StringTable.CachedText154());
            // Pieces that carry only rotary values are skipped, so the point never comes from a
            // piece without linear values.
            if (x is null && y is null && z is null)
            {
                continue;
            }

            prevMc = ReadMcDvec3d(mc);
            break;
        }

        if (prevMc is null)
        {
            return null;
        }

        dvec3d_t prevXyzabc = prevMc.GetValueOrDefault();
        // Without a config, all three rotary keys are treated as rotary axes.
        string[] rotaryAxes = axisConfig is not null
            ? RotaryAxisUtil.GetRotaryAxes(axisConfig)
            : Rotary;

        double a = ResolveAbcComponent(
            prevXyzabc.Normal.X, node, StringTable.CachedText155(), rotaryAxes);
        double b = ResolveAbcComponent(
            prevXyzabc.Normal.Y, node, StringTable.CachedText156(), rotaryAxes);
        double c = ResolveAbcComponent(
            prevXyzabc.Normal.Z, node, StringTable.CachedText157(), rotaryAxes);

        return new dvec3d_t(prevXyzabc.Point, new vec3d_t(a, b, c));
    }

    /// <summary>
    /// Keeps the value from the chosen piece when it is present. It gives NaN for axes outside the
    /// rotary list, and otherwise searches earlier pieces for that key.
    /// </summary>
    private static double ResolveAbcComponent(
        double fromPrev,
        LazyLinkedListNode<SyntaxPiece> node,
        string jsonKey,
        string[] rotaryAxes)
    {
        if (!double.IsNaN(fromPrev))
        {
            return fromPrev;
        }
        if (Array.IndexOf(rotaryAxes, jsonKey) < 0)
        {
            return double.NaN;
        }
        return ResolveAbcComponent(node, jsonKey);
    }

    /// <summary>
    /// The search restarts at node.Previous, and the first piece holding the key wins. Its degrees
    /// are converted to radians, so 90 becomes about 1.5708.
    /// </summary>
    private static double ResolveAbcComponent(
        LazyLinkedListNode<SyntaxPiece> node,
        string jsonKey)
    {
        LazyLinkedListNode<SyntaxPiece>? prev = node.Previous;
        if (prev is null)
        {
            return double.NaN;
        }

        foreach (LazyLinkedListNode<SyntaxPiece> n in prev.EnumerateBack())
        {
            double? deg = SoftNcUtil.GetMachineStateDouble(
                n.Value.JsonObject[StringTable.EN()]?.AsObject(), jsonKey);
            if (deg.HasValue)
            {
                return Geom.MathUtil.ToRad(deg.GetValueOrDefault());
            }
        }

        return double.NaN;
    }

    /// <summary>
    /// Default rotary key list used when no axis config is passed, built from the same three keys
    /// read as a, b and c.
    /// </summary>
    private static readonly string[] Rotary =
    [
        StringTable.CachedText155(),
        StringTable.CachedText156(),
        StringTable.CachedText157(),
    ];

    public static dvec3d_t? ReadMcXyzabc(JsonObject ncBlock)
    {
        JsonObject? mc = ncBlock[StringTable.EN()]?.AsObject();
        if (mc is null)
        {
            return null;
        }

        return ReadMcDvec3d(mc);
    }

    /// <summary>
    /// Missing linear values become NaN rather than zero, so callers can tell an absent value from
    /// 0. Returns null only when all six values are absent. For example, an object holding only the
    /// z and a keys yields (NaN, NaN, z, a in radians, NaN, NaN).
    /// </summary>
    private static dvec3d_t? ReadMcDvec3d(JsonObject mc)
    {
        double? x = SoftNcUtil.GetMachineStateDouble(mc, StringTable.CachedText152());
        double? y = SoftNcUtil.GetMachineStateDouble(mc, StringTable.CachedText153());
        double? z = SoftNcUtil.GetMachineStateDouble(mc, StringTable.CachedText154());
        double a = ReadMcAbcRad(mc, StringTable.CachedText155());
        double b = ReadMcAbcRad(mc, StringTable.CachedText156());
        double c = ReadMcAbcRad(mc, StringTable.CachedText157());
        bool hasXyz = x is not null || y is not null || z is not null;
        bool hasAbc = !double.IsNaN(a) || !double.IsNaN(b)
            || !double.IsNaN(c);
        if (!hasXyz && !hasAbc)
        {
            return null;
        }

        return new dvec3d_t(
            x.GetValueOrDefault(double.NaN),
            y.GetValueOrDefault(double.NaN),
            z.GetValueOrDefault(double.NaN),
            a,
            b,
            c);
    }

    private static double ReadMcAbcRad(JsonObject mc, string key)
    {
        double? deg = SoftNcUtil.GetMachineStateDouble(mc, key);
        if (deg is null)
        {
            return double.NaN;
        }

        return Geom.MathUtil.ToRad(deg.Value);
    }

    /// <summary>
    /// Returns false when either the current or the previous six-component value is missing. For
    /// each rotary component, both NaN counts as unchanged, exactly one NaN counts as a change, and
    /// otherwise a change is a difference larger than the tolerance.
    /// </summary>
    public static bool DidAbcChange(
        LazyLinkedListNode<SyntaxPiece> node,
        IMachineAxisConfig axisConfig)
    {
        dvec3d_t current;
        dvec3d_t? currentOpt = ReadMcXyzabc(node.Value.JsonObject);
        if (currentOpt is null)
        {
            return false;
        }
        current = currentOpt.GetValueOrDefault();

        dvec3d_t previous;
        dvec3d_t? previousOpt =
            FindPreviousMcXyzabc(node, axisConfig);
        if (previousOpt is null)
        {
            return false;
        }
        previous = previousOpt.GetValueOrDefault();

        for (int i = 0; i < 3; i++)
        {
            double a = current.Normal.At(i);
            double b = previous.Normal.At(i);
            bool na = double.IsNaN(a);
            bool nb = double.IsNaN(b);
            if (na && nb)
            {
                continue;
            }

            if (na != nb)
            {
                return true;
            }

            // Both sides are in radians here, so 0.5 against 0.5000000005 differs by 5e-10 and
            // does not count as a change.
            const double tol = 1e-9;
            if (Math.Abs(a - b) > tol)
            {
                return true;
            }
        }

        return false;
    }
}
}
