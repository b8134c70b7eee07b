/*
 * Declares the native entry points that build and query a tree of assemblies, anchors and the
 * branches joining anchors, with each object referred to by a 64-bit handle. It also declares the
 * structs those calls exchange and the helpers that turn the calls' counted outputs into managed
 * arrays and strings. Most list and string getters take a buffer and its capacity and return a
 * count, so the helpers call them twice: once with no buffer to learn the size, then again to fill
 * a buffer of that size. A static constructor compares struct sizes against fixed byte counts
 * before any member is used, so a layout mismatch shows up as an exception rather than as garbled
 * native memory.
 */
using App.Localization;
using Hi.Geom;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Motion;

internal static class TopoInterop
{
    /// <summary>
    /// Strings going in are marshalled as null-terminated UTF-8, which matches the UTF-8 decoding
    /// that ReadString applies to byte buffers coming back.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "topo_asmb__new")]
    internal static extern long TopoAsmbNew([MarshalAs(UnmanagedType.LPUTF8Str)] string p0);
    [DllImport("core.dll", EntryPoint = "topo_asmb__is_alive")]
    internal static extern int TopoAsmbIsAlive(long p0);
    [DllImport("core.dll", EntryPoint = "topo_asmb__try_delete_subtree")]
    internal static extern int TopoAsmbTryDeleteSubtree(long p0);
    /// <summary>
    /// The byte[] and int pair is a buffer and its capacity; calling with null and 0 is how
    /// ReadString learns the length before allocating.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_name")]
    internal static extern int TopoAsmbGetName(long p0, byte[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__set_name")]
    internal static extern void TopoAsmbSetName(long p0, [MarshalAs(UnmanagedType.LPUTF8Str)] string p1);
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_guid")]
    internal static extern void TopoAsmbGetGuid(long p0, out Guid p1);
    [DllImport("core.dll", EntryPoint = "topo_asmb__set_guid")]
    internal static extern void TopoAsmbSetGuid(long p0, in Guid guid);
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_parent")]
    internal static extern long TopoAsmbGetParent(long p0);
    [DllImport("core.dll", EntryPoint = "topo_asmb__add_anchor")]
    internal static extern int TopoAsmbAddAnchor(long p0, long p1);
    [DllImport("core.dll", EntryPoint = "topo_asmb__add_asmb")]
    internal static extern int TopoAsmbAddAsmb(long p0, long p1);
    [DllImport("core.dll", EntryPoint = "topo_asmb__remove_anchor")]
    internal static extern int TopoAsmbRemoveAnchor(long p0, long p1);
    [DllImport("core.dll", EntryPoint = "topo_asmb__remove_asmb")]
    internal static extern int TopoAsmbRemoveAsmb(long p0, long p1);
    /// <summary>
    /// Each getter shaped (handle, long[]?, int) fits a LongArrayFiller once the handle is bound,
    /// so ReadLongArray can drive the size-then-fill sequence; [Out] marks the array as filled by
    /// the native side.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_child_ancs")]
    internal static extern int TopoAsmbGetChildAncs(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_child_asmbs")]
    internal static extern int TopoAsmbGetChildAsmbs(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__descendant_asmbs_and_self")]
    internal static extern int TopoAsmbDescendantAsmbsAndSelf(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__descendant_anchors")]
    internal static extern int TopoAsmbDescendantAnchors(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__ancestors_and_self")]
    internal static extern int TopoAsmbAncestorsAndSelf(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__inner_branches")]
    internal static extern int TopoAsmbInnerBranches(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__spanning_branches")]
    internal static extern int TopoAsmbSpanningBranches(long p0, long p1, [Out] long[]? p2, int p3);
    /// <summary>
    /// Takes an input id array with its count, then an output Mat4dEntry buffer with its own
    /// capacity, so only the output pair suits the two-call fill pattern.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_mat4d_map")]
    internal static extern int TopoAsmbGetMat4dMap(long p0, long p1, long[]? p2, int p3, [Out] Mat4dEntry[]? p4, int p5);
    [DllImport("core.dll", EntryPoint = "topo_asmb__try_get_mat4d")]
    internal static extern int TopoAsmbTryGetMat4d(long p0, long p1, long p2, out mat4d_t p3);
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_branch_chain")]
    internal static extern int TopoAsmbGetBranchChain(long p0, long p1, long p2, [Out] ChainEntry[]? p3, int p4);
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_anchor_chain")]
    internal static extern int TopoAsmbGetAnchorChain(long p0, long p1, long p2, [Out] long[]? p3, int p4);
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_anchor_path")]
    internal static extern int TopoAsmbGetAnchorPath(long p0, long p1, byte[]? p2, int p3);
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_asmb_path")]
    internal static extern int TopoAsmbGetAsmbPath(long p0, long p1, byte[]? p2, int p3);
    /// <summary>
    /// The path string goes in and the found handle comes back through the out parameter, leaving
    /// the int return free to report the outcome.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_anchor_by_path")]
    internal static extern int TopoAsmbGetAnchorByPath(long p0, [MarshalAs(UnmanagedType.LPUTF8Str)] string p1, out long p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__get_asmb_by_path")]
    internal static extern int TopoAsmbGetAsmbByPath(long p0, [MarshalAs(UnmanagedType.LPUTF8Str)] string p1, out long p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__find_anchor_by_guid")]
    internal static extern long TopoAsmbFindAnchorByGuid(long p0, in Guid guid);
    [DllImport("core.dll", EntryPoint = "topo_asmb__find_branch_by_guid")]
    internal static extern long TopoAsmbFindBranchByGuid(long p0, in Guid guid);
    [DllImport("core.dll", EntryPoint = "topo_asmb__take_error_terms_as_no_transform")]
    internal static extern int TopoAsmbTakeErrorTermsAsNoTransform(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_asmb__set_machine_zero")]
    internal static extern int TopoAsmbSetMachineZero(long p0);
    /// <summary>
    /// Returns a native pointer rather than a handle; that pointer is what TopoCloneMapRootDst,
    /// TopoCloneMapGet and TopoCloneMapDelete take, so reads from it belong before the delete call.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "topo_asmb__clone_subtree")]
    internal static extern nint TopoAsmbCloneSubtree(long p0);
    [DllImport("core.dll", EntryPoint = "topo_clone_map__root_dst")]
    internal static extern long TopoCloneMapRootDst(nint p0);
    [DllImport("core.dll", EntryPoint = "topo_clone_map__get")]
    internal static extern int TopoCloneMapGet(nint p0, int p1, [Out] IdPair[]? p2, int p3);
    [DllImport("core.dll", EntryPoint = "topo_clone_map__delete")]
    internal static extern void TopoCloneMapDelete(nint p0);
    [DllImport("core.dll", EntryPoint = "topo_anchor__new")]
    internal static extern long TopoAnchorNew([MarshalAs(UnmanagedType.LPUTF8Str)] string p0);
    [DllImport("core.dll", EntryPoint = "topo_anchor__is_alive")]
    internal static extern int TopoAnchorIsAlive(long p0);
    [DllImport("core.dll", EntryPoint = "topo_anchor__try_delete")]
    internal static extern int TopoAnchorTryDelete(long p0);
    [DllImport("core.dll", EntryPoint = "topo_anchor__get_name")]
    internal static extern int TopoAnchorGetName(long p0, byte[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_anchor__set_name")]
    internal static extern void TopoAnchorSetName(long p0, [MarshalAs(UnmanagedType.LPUTF8Str)] string p1);
    [DllImport("core.dll", EntryPoint = "topo_anchor__get_guid")]
    internal static extern void TopoAnchorGetGuid(long p0, out Guid p1);
    [DllImport("core.dll", EntryPoint = "topo_anchor__set_guid")]
    internal static extern void TopoAnchorSetGuid(long p0, in Guid guid);
    [DllImport("core.dll", EntryPoint = "topo_anchor__get_parent")]
    internal static extern long TopoAnchorGetParent(long p0);
    [DllImport("core.dll", EntryPoint = "topo_anchor__get_branch_map")]
    internal static extern int TopoAnchorGetBranchMap(long p0, [Out] IdPair[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_anchor__get_branch_map_inv")]
    internal static extern int TopoAnchorGetBranchMapInv(long p0, [Out] IdPair[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_anchor__neighbor_anchors")]
    internal static extern int TopoAnchorNeighborAnchors(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_anchor__connected_anchors")]
    internal static extern int TopoAnchorConnectedAnchors(long p0, [Out] long[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_anchor__get_mat4d_map")]
    internal static extern int TopoAnchorGetMat4dMap(long p0, [Out] Mat4dEntry[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_anchor__try_get_mat4d")]
    internal static extern int TopoAnchorTryGetMat4d(long p0, long p1, out mat4d_t p2);
    [DllImport("core.dll", EntryPoint = "topo_anchor__detach_all")]
    internal static extern void TopoAnchorDetachAll(long p0);
    /// <summary>
    /// BranchData carries no [Out] here or in TopoBranchTrySetTransformer because the array is only
    /// read; TopoBranchGetTransformer marks it [Out] because it is written.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "topo_branch__attach")]
    internal static extern long TopoBranchAttach(long p0, long p1, BranchData[]? p2, int p3);
    [DllImport("core.dll", EntryPoint = "topo_branch__find")]
    internal static extern long TopoBranchFind(long p0, long p1);
    [DllImport("core.dll", EntryPoint = "topo_branch__is_alive")]
    internal static extern int TopoBranchIsAlive(long p0);
    [DllImport("core.dll", EntryPoint = "topo_branch__detach")]
    internal static extern int TopoBranchDetach(long p0);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_get_ends")]
    internal static extern int TopoBranchTryGetEnds(long p0, out long p1, out long p2);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_get_name")]
    internal static extern int TopoBranchTryGetName(long p0, byte[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_set_name")]
    internal static extern int TopoBranchTrySetName(long p0, [MarshalAs(UnmanagedType.LPUTF8Str)] string p1);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_get_guid")]
    internal static extern int TopoBranchTryGetGuid(long p0, out Guid p1);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_set_guid")]
    internal static extern int TopoBranchTrySetGuid(long p0, in Guid guid);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_get_error_term")]
    internal static extern int TopoBranchTryGetErrorTerm(long p0, out int p1);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_set_error_term")]
    internal static extern int TopoBranchTrySetErrorTerm(long p0, int p1);
    [DllImport("core.dll", EntryPoint = "topo_branch__get_transformer")]
    internal static extern int TopoBranchGetTransformer(long p0, [Out] BranchData[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_set_transformer")]
    internal static extern int TopoBranchTrySetTransformer(long p0, BranchData[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo_branch__get_step")]
    internal static extern double TopoBranchGetStep(long p0);
    [DllImport("core.dll", EntryPoint = "topo_branch__try_set_step")]
    internal static extern int TopoBranchTrySetStep(long p0, double p1);
    /// <summary>
    /// The id and step arrays are parallel, and the int says how many entries the native side
    /// touches, so both arrays need at least that many elements.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "topo__get_steps")]
    internal static extern void TopoGetSteps(long[] p0, [Out] double[]? p1, int p2);
    [DllImport("core.dll", EntryPoint = "topo__set_steps")]
    internal static extern void TopoSetSteps(long[] p0, double[] p1, int p2);
    /// <summary>
    /// Runs before the first use of any member of the class, so every extern call happens only
    /// after these layout checks pass.
    /// </summary>
    static TopoInterop()
    {
        // A blittable struct passed by array must match the native layout byte for byte. Given
        // Mat4dEntry's 136 = 8 for the long + 128 for the matrix, the asserted sizes fit
        // BranchData as 4 ints (16) + 3 vectors + 2 doubles + 2 matrices (256) + 3 doubles (24) +
        // 8 buffer bytes; reordering or retyping any field trips this check.
        Assert(Unsafe.SizeOf<BranchData>() == 392, StringTable.BranchDataSizeCheck(), 392);
        Assert(Unsafe.SizeOf<IdPair>() == 16, StringTable.IdPairSizeCheck(), 16);
        Assert(Unsafe.SizeOf<ChainEntry>() == 16, StringTable.ChainEntrySizeCheck(), 16);
        Assert(Unsafe.SizeOf<Mat4dEntry>() == 136, StringTable.Mat4dEntrySizeCheck(), 136);
        Assert(Unsafe.SizeOf<Guid>() == 16, StringTable.GuidSizeCheck(), 16);
    }
    /// <summary>
    /// The enums below keep only numeric values; code that relies on a particular meaning has to
    /// match the numbers.
    /// </summary>
    internal enum TopoStatus
    {
        Value0 = 0,
        Value1 = 1,
        Value2 = 2,
        Value3 = 3,
        Value4 = 4,
        Value5 = 5,
        Value6 = 6,
        Value7 = 7,
        Value8 = 8,
        Value9 = 9,
        Value10 = 10,
    }
    internal enum TopoMode
    {
        Value0 = 0,
        Value1 = 1,
        Value2 = 2,
    }
    internal enum TopoOption
    {
        Value0 = 0,
        Value1 = 1,
        Value2 = 2,
        Value3 = 3,
    }
    /// <summary>
    /// InlineArray(8) repeats the single field eight times in place, giving BranchData an 8-byte
    /// block with no managed reference inside, so the struct stays blittable.
    /// </summary>
    [InlineArray(8)]
    internal struct ByteBuffer8
    {
        private byte _element0;
    }
    /// <summary>
    /// Field order here sets the byte offsets the native side reads, so it must not be reordered.
    /// </summary>
    internal struct BranchData
    {
        public int SourceId;
        public int TargetId;
        public int ErrorTermIndex;
        public int Flags;
        public vec3d_t StartPoint;
        public vec3d_t EndPoint;
        public vec3d_t ControlPoint;
        public double Length;
        public double Step;
        public mat4d_t Transform;
        public mat4d_t InverseTransform;
        public double Scale;
        public double Offset;
        public double Weight;
        public ByteBuffer8 Buffer;
    }
    /// <summary>
    /// Two longs with no padding, 16 bytes, as the static constructor requires.
    /// </summary>
    internal struct IdPair
    {
        public long AnchorId;
        public long BranchId;
    }
    /// <summary>
    /// A long followed by two ints packs to 16 bytes with no padding.
    /// </summary>
    internal struct ChainEntry
    {
        public long AnchorId;
        public int Depth;
        public int Index;
    }
    internal struct Mat4dEntry
    {
        public long BranchId;
        public mat4d_t Matrix;
    }
    /// <summary>
    /// A filler gets (buffer, capacity) and returns the element count; with a null buffer it only
    /// reports the count needed.
    /// </summary>
    internal delegate int LongArrayFiller(long[]? p0, int p1);
    internal static long[] ReadLongArray(LongArrayFiller filler)
    {
        // A count of zero or below, including any negative status, yields an empty array, so
        // callers cannot tell an error from an empty list.
        int count = filler(null, 0);
        if (count <= 0) return [];
        long[] buffer = new long[count];
        int read = filler(buffer, count);
        // The collection can change between the two calls; if the first returns 5 and the second
        // writes 3, the array is trimmed to 3. When the second call reports more than was
        // allocated, Math.Min keeps the length at count.
        if (read != count) Array.Resize(ref buffer, Math.Min(read, count));
        return buffer;
    }
    /// <summary>
    /// Same size-then-fill sequence as ReadLongArray, for the struct buffers such as IdPair,
    /// ChainEntry and Mat4dEntry.
    /// </summary>
    internal delegate int GenericArrayFiller<T>(T[]? p0, int p1);
    internal static T[] ReadArray<T>(GenericArrayFiller<T> filler)
    {
        int count = filler(null, 0);
        if (count <= 0) return [];
        T[] buffer = new T[count];
        int read = filler(buffer, count);
        if (read != count) Array.Resize(ref buffer, Math.Min(read, count));
        return buffer;
    }
    internal delegate int ByteArrayFiller(byte[]? p0, int p1);
    /// <summary>
    /// Unlike the array readers, a negative length is kept apart from an empty one, giving null
    /// rather than an empty string.
    /// </summary>
    internal static string? ReadString(ByteArrayFiller filler)
    {
        int length = filler(null, 0);
        if (length < 0) return null;
        if (length == 0) return string.Empty;
        // One extra byte leaves room for a terminator: a length of 5 allocates 6 bytes and passes
        // 6 as the capacity.
        byte[] buffer = new byte[length + 1];
        int read = filler(buffer, buffer.Length);
        if (read < 0) return null;
        // Decoding stops at Math.Min(read, length), so a terminator counted in read is dropped;
        // with length 5 and read 6, only the first 5 bytes become text.
        return Encoding.UTF8.GetString(buffer, 0, Math.Min(read, length));
    }
    /// <summary>
    /// Returns false only when the size probe returns -2. Any other negative value counts as
    /// success with a null text, and zero gives an empty string.
    /// </summary>
    internal static bool TryReadString(ByteArrayFiller filler, out string? text)
    {
        int length = filler(null, 0);
        // Only -2 is treated as failure; other negative codes fall through to the null result on
        // the next line.
        if (length == -2) { text = null; return false; }
        text = length < 0 ? null : length == 0 ? string.Empty : ReadStringWithLength(filler, length);
        return true;
    }
    /// <summary>
    /// Builds the message from the caller's text, two fixed pieces of text and the numeric code,
    /// and throws InvalidOperationException; inside the static constructor this surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    internal static void Assert(bool condition, string message, int code)
    {
        if (!condition) throw new InvalidOperationException($"{message}{StringTable.CachedText260()}{code}{StringTable.CachedText261()}");
    }
    /// <summary>
    /// Runs the second half of ReadString once the length is already known: it allocates length + 1
    /// bytes, returns null if the fill call reports a negative count, and otherwise decodes at most
    /// length bytes.
    /// </summary>
    internal static string? ReadStringWithLength(ByteArrayFiller filler, int length)
    {
        byte[] buffer = new byte[length + 1];
        int read = filler(buffer, buffer.Length);
        if (read < 0) return null;
        return Encoding.UTF8.GetString(buffer, 0, Math.Min(read, length));
    }
}
