using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Hi.Geom;
using Hi.Common.Messages;
using TalvoVan.Topo;
using App.Localization;

namespace Hi.Collision;

/// <summary>
/// Provides extension methods for performing collision detection on collections of collision index pairs.
/// </summary>
public static class MechCollisionUtil
{
    /// <summary>
    /// Resets the collision flag for each pair in the specified collection to its default state.
    /// </summary>
    /// <remarks>After calling this method, all collision pairs in the collection will have their
    /// CollisionFlag set to a state indicating that no collision detection has been performed. This is typically
    /// used to prepare the collection for a new round of collision detection.</remarks>
    /// <param name="collisionIndexPairs">The collection of collision index pairs whose collision flags are to be reset. Cannot be null.</param>
    public static void ResetCollisionFlags(this IEnumerable<CollisionIndexPair> collisionIndexPairs)
    {
        foreach (var pair in collisionIndexPairs)
        {
            pair.CollisionFlag = CollisionFlag.NA;
        }
    }

    /// <summary>
    /// Prepares the collidable items in the specified collection by invoking their preparation methods.
    /// </summary>
    /// <param name="collisionIndexPairs">The sequence of collision index pairs whose collidable items will be prepared. Cannot be null.</param>
    public static void PrepareCollidableItems(this IEnumerable<CollisionIndexPair> collisionIndexPairs)
    {
        collisionIndexPairs.PrepareCollidableItems(null);
    }

    /// <summary>
    /// Prepares the collidable items from the specified collection of collision index pairs for use in collision
    /// detection, optionally reporting progress.
    /// </summary>
    /// <param name="collisionIndexPairs">The collection of collision index pairs that define the items to be prepared for collision detection. Cannot be null.</param>
    /// <param name="messageProgress">An optional progress reporter to receive messages during item preparation. Pass null if progress reporting is not needed.</param>
    public static void PrepareCollidableItems(this IEnumerable<CollisionIndexPair> collisionIndexPairs,
        IProgress<IMessage>? messageProgress)
    {
        foreach (var pair in collisionIndexPairs)
        {
            WarnIfNonFinite(pair.IndexA, messageProgress);
            WarnIfNonFinite(pair.IndexB, messageProgress);
        }
    }

    /// <summary>
    /// Emits a validation warning when the collidable referenced by <paramref name="index"/> has non-finite
    /// triangles. Does nothing when messageProgress is null, when the collidable provides no TriTree, or when the
    /// TriTree has no pending non-finite warning.
    /// </summary>
    private static void WarnIfNonFinite(ICollisionIndex index, IProgress<IMessage>? messageProgress)
    {
        if (index.GetCollidable() is not IGetTriTree { } tg) return;
        var tt = tg.GetTriTree();
        if (tt == null || messageProgress == null || !tt.TakeNonFiniteTrianglesWarning()) return;
        MessageUtil.ValidationWarningFmt(messageProgress, StringTable.NonFiniteTrianglesKey(),
            FormattableStringFactory.Create(StringTable.NonFiniteTrianglesFormat(),
                index.Key, tt.NonFiniteTriangleCount, tt.TriangleCount),
            null);
    }

    /// <summary>
    /// Enters a scope that sets <see cref="IsWarningSuppressed"/> on the current thread until disposed.
    /// </summary>
    internal static IDisposable EnterWarningScope() => new FlagScope(true);

    /// <summary>
    /// Enters a scope that sets <see cref="IsDetectionDisabled"/> on the current thread until disposed.
    /// </summary>
    internal static IDisposable EnterDetectionScope() => new FlagScope(false);

    /// <summary>
    /// Executes collision detection for a collection of collision index pairs against specified chain states.
    /// </summary>
    /// <param name="CollisionIndexPairs">The collection of collision index pairs to evaluate for collisions. Cannot be null.</param>
    /// <param name="matMap">A dictionary mapping each anchor to its corresponding chain-state transformation matrix. Must contain an entry for every anchor used in the collision pairs.</param>
    /// <param name="itemToFlag">When this method returns, contains a dictionary mapping each collidable item to its associated collision flag, indicating the worst collision state detected for that item.</param>
    /// <returns>A value indicating the overall collision flag state (NA, True, or False) detected among all collision pairs.</returns>
    public static CollisionFlag Detect(this IEnumerable<CollisionIndexPair> CollisionIndexPairs,
        Dictionary<Anchor, mat4d_t> matMap, out Dictionary<ICollidable, CollisionFlag> itemToFlag)
    {
        return DetectWithTransform(CollisionIndexPairs, matMap, warmingTransform: null, out itemToFlag);
    }

    /// <summary>Thread-local flag set while an <see cref="EnterWarningScope"/> scope is active.</summary>
    [ThreadStatic]
    internal static bool IsWarningSuppressed;

    /// <summary>Thread-local flag that makes <see cref="DetectPairsBatched"/> return without evaluating.</summary>
    [ThreadStatic]
    internal static bool IsDetectionDisabled;

    /// <summary>Tag recorded after the last successful batched evaluation on this thread.</summary>
    [ThreadStatic]
    internal static string? LastRunTag;

    /// <summary>Per-pair states of the last successful batched evaluation on this thread, indexed by pair position.</summary>
    [ThreadStatic]
    internal static int[]? LastPairStates;

    /// <summary>
    /// Optional per-pair observation hook, invoked with (pair, state) where state is 0 when the pair has no
    /// collidable or anchor matrix, 1 when the relative matrix is not finite, 2 when the pair already had a flag and
    /// 3 when the pair was evaluated.
    /// </summary>
    [ThreadStatic]
    internal static Action<CollisionIndexPair, int>? PairProgressCallback;

    /// <summary>
    /// Executes collision detection for a collection of collision index pairs against specified chain states.
    /// When warmingTransform is not null, it is applied to the relative matrix of each pair that is evaluated;
    /// a null transform or a non-finite result leaves the relative matrix unchanged.
    /// </summary>
    /// <param name="CollisionIndexPairs">The collection of collision index pairs to evaluate for collisions. Cannot be null.</param>
    /// <param name="matMap">A dictionary mapping each anchor to its corresponding chain-state transformation matrix. Must contain an entry for every anchor used in the collision pairs.</param>
    /// <param name="warmingTransform">Optional transform applied to the relative matrix of a pair just before it is evaluated.</param>
    /// <param name="itemToFlag">When this method returns, contains a dictionary mapping each collidable item to its associated collision flag, indicating the worst collision state detected for that item.</param>
    /// <returns>A value indicating the overall collision flag state (NA, True, or False) detected among all collision pairs.</returns>
    internal static CollisionFlag DetectWithTransform(this IEnumerable<CollisionIndexPair> CollisionIndexPairs,
        Dictionary<Anchor, mat4d_t> matMap, Func<CollisionIndexPair, mat4d_t, mat4d_t>? warmingTransform,
        out Dictionary<ICollidable, CollisionFlag> itemToFlag)
    {
        itemToFlag = new Dictionary<ICollidable, CollisionFlag>();
        var worstCase = CollisionFlag.False;
        foreach (var cip in CollisionIndexPairs)
        {
            var A = cip.IndexA.GetCollidable();
            var B = cip.IndexB.GetCollidable();
            if (A == null || B == null)
            {
                PairProgressCallback?.Invoke(cip, 0);
                continue;
            }

            var anchorA = cip.IndexA.Anchor;
            var anchorB = cip.IndexB.Anchor;
            if (anchorA == null || !matMap.TryGetValue(anchorA, out var matAnchorA) || anchorB == null || !matMap.TryGetValue(anchorB, out var matAnchorB))
            {
                PairProgressCallback?.Invoke(cip, 0);
                continue;
            }

            var matAB = matAnchorB * matAnchorA.GetInverse();
            if (!matAB.IsFinite)
            {
                PairProgressCallback?.Invoke(cip, 1);
                continue;
            }

            cip.MatAB = matAB;
            if (cip.CollisionFlag == CollisionFlag.NA)
            {
                cip.CollisionFlag = CollisionUtil.Detect(A, B,
                    ComputeWarmingTransform(warmingTransform, cip, in matAB), cip.SafeDistance, 1024);
                PairProgressCallback?.Invoke(cip, 3);
            }
            else
            {
                PairProgressCallback?.Invoke(cip, 2);
            }

            if (worstCase > cip.CollisionFlag)
                worstCase = cip.CollisionFlag;

            // Fold the pair flag into the item-level worst case
            if (!itemToFlag.TryGetValue(A, out var flagA)) itemToFlag[A] = cip.CollisionFlag;
            else if (flagA > cip.CollisionFlag) itemToFlag[A] = cip.CollisionFlag;

            if (!itemToFlag.TryGetValue(B, out var flagB)) itemToFlag[B] = cip.CollisionFlag;
            else if (flagB > cip.CollisionFlag) itemToFlag[B] = cip.CollisionFlag;
        }

        return worstCase;
    }

    /// <summary>
    /// Executes collision detection for the pairs of an assembly through one native job.
    /// </summary>
    /// <param name="collisionIndexPairs">The collection of collision index pairs to evaluate for collisions. Cannot be null.</param>
    /// <param name="asmb">The assembly that owns the pairs. Cannot be null.</param>
    /// <param name="anchor">The common anchor. Cannot be null.</param>
    /// <param name="warmFlagAt">Returns true for a pair whose stored flag must not be reused, so that it is evaluated again.</param>
    /// <param name="itemToFlag">When this method returns, contains a dictionary mapping each collidable item to its worst collision flag, or null if the native call did not run.</param>
    /// <param name="worstCase">When this method returns, contains the worst collision flag across all pairs.</param>
    /// <param name="warmingTransform">Optional transform applied to the relative matrix of each evaluated pair; pairs whose matrix it changes are evaluated again.</param>
    /// <returns>0 if the native call was evaluated; nonzero if detection is disabled on this thread or the native call failed.</returns>
    internal static int DetectPairsBatched(List<CollisionIndexPair> collisionIndexPairs, Asmb asmb, Anchor anchor,
        Func<CollisionIndexPair, bool> warmFlagAt,
        out Dictionary<ICollidable, CollisionFlag> itemToFlag, out CollisionFlag worstCase,
        Func<CollisionIndexPair, mat4d_t, mat4d_t>? warmingTransform = null)
    {
        // Pair matrices, collidable identities and stored flags are packaged for the native job.
        int n = collisionIndexPairs.Count;
        var collPool = new Dictionary<ICollidable, int>();
        var collOrder = new List<ICollidable>();
        int Ix(ICollidable? c) { if (c == null) return -1; if (!collPool.TryGetValue(c, out var ix)) { ix = collOrder.Count; collPool.Add(c, ix); collOrder.Add(c); } return ix; }
        var rec = new CollisionPairRecord[n];
        for (int i = 0; i < n; i++)
        {
            var p = collisionIndexPairs[i];
            var ca = p.IndexA.GetCollidable();
            var cb = p.IndexB.GetCollidable();
            rec[i] = new CollisionPairRecord {
                last_mat_ab = p.MatAB, safe_distance = p.SafeDistance, anchor_a = p.IndexA.Anchor?.GetHandle() ?? 0L, anchor_b = p.IndexB.Anchor?.GetHandle() ?? 0L,
                collidable_a = Ix(ca), collidable_b = Ix(cb),
                memo_flag = (int)(warmFlagAt(p) ? CollisionFlag.NA : p.CollisionFlag)
            };
        }
        worstCase = CollisionFlag.False;
        itemToFlag = null!;

        if (IsDetectionDisabled)
            return 1;

        var outFlag = new CollisionPairAnswer[n];
        var outItemFlag = new int[collOrder.Count];
        int rc = CollisionUtil.DetectPairs(asmb.GetHandle(), anchor.GetHandle(), collOrder, rec, outFlag, outItemFlag, ref worstCase, 1024);
        System.GC.KeepAlive(asmb); System.GC.KeepAlive(anchor); System.GC.KeepAlive(collisionIndexPairs);
        if (rc != 0) return rc;

        if (warmingTransform is not null)
        {
            // Re-evaluate computed pairs whose matrix is changed by the warming transform, then re-fold the flags.
            bool anyTransformed = false;
            for (int i = 0; i < n; i++)
                if (outFlag[i].state == 3)
                {
                    var warmPoisedMat = outFlag[i].mat_ab;
                    var warmMat = ComputeWarmingTransform(warmingTransform, collisionIndexPairs[i], in warmPoisedMat);
                    if (!warmMat.Equals(outFlag[i].mat_ab))
                    {
                        outFlag[i].flag = (int)CollisionUtil.Detect(collOrder[rec[i].collidable_a], collOrder[rec[i].collidable_b], warmMat, collisionIndexPairs[i].SafeDistance, 1024);
                        anyTransformed = true;
                    }
                }
            if (anyTransformed)
            {
                worstCase = CollisionFlag.False;
                var touched = new bool[outItemFlag.Length];
                for (int i = 0; i < n; i++)
                    if (outFlag[i].state >= 2)
                    {
                        var f = outFlag[i].flag;
                        if (worstCase > (CollisionFlag)f)
                            worstCase = (CollisionFlag)f;
                        foreach (var c in new[] { rec[i].collidable_a, rec[i].collidable_b })
                        {
                            if (touched[c] is var seen && (!seen || outItemFlag[c] > f))
                                outItemFlag[c] = f;
                            touched[c] = true;
                        }
                    }
            }
        }

        var map = new Dictionary<ICollidable, CollisionFlag>();
        void AddItem(int c)
        {
            var item = collOrder[c];
            if (!map.ContainsKey(item))
                map.Add(item, (CollisionFlag)outItemFlag[c]);
        }

        var states = new int[n];
        for (int i = 0; i < n; i++)
        {
            collisionIndexPairs[i].UpdateMatrixAndFlag(in outFlag[i].mat_ab, (CollisionFlag)outFlag[i].flag);
            states[i] = outFlag[i].state;
            if (outFlag[i].state >= 2)
            {
                AddItem(rec[i].collidable_a);
                AddItem(rec[i].collidable_b);
            }
        }

        itemToFlag = map;
        LastPairStates = states;
        LastRunTag = StringTable.BatchedRunTag();
        return 0;
    }

    /// <summary>
    /// Applies the optional warming transform to a pair's relative matrix; returns the matrix unchanged when the
    /// transform is null or yields a non-finite matrix.
    /// </summary>
    private static mat4d_t ComputeWarmingTransform(Func<CollisionIndexPair, mat4d_t, mat4d_t>? warmingTransform,
        CollisionIndexPair pair, in mat4d_t chainPose)
    {
        if (warmingTransform == null)
            return chainPose;
        var transformed = warmingTransform(pair, chainPose);
        if (!transformed.IsFinite)
            return chainPose;
        return transformed;
    }

    /// <summary>
    /// Sets one of the thread-local flags for its lifetime and restores the previous value on dispose.
    /// </summary>
    private sealed class FlagScope : IDisposable
    {
        private readonly bool warningFlag;
        private readonly bool previous;

        public FlagScope(bool warningFlag)
        {
            this.warningFlag = warningFlag;
            if (warningFlag)
            {
                previous = IsWarningSuppressed;
                IsWarningSuppressed = true;
                return;
            }
            previous = IsDetectionDisabled;
            IsDetectionDisabled = true;
        }

        public void Dispose()
        {
            if (warningFlag)
            {
                IsWarningSuppressed = previous;
                return;
            }
            IsDetectionDisabled = previous;
        }
    }
}
