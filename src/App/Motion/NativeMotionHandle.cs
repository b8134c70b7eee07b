using System;
using App.Localization;

namespace App.Motion;

/// <summary>
/// Owns a native motion-expansion handle and the begin and end counts reported for it
/// (implements IDisposable for resource management).
/// </summary>
sealed class NativeMotionHandle : IDisposable {

    // Native memory handle. Non-zero means still allocated.
    IntPtr m_handle;

    // Counts reported by the native side, kept in sync with each call
    int m_beginCount;
    int m_endCount;
    
    // How many instances on this thread still hold an open native handle
    [System.ThreadStatic]
    internal static int LiveInstanceCount;

    public int BeginCount => m_beginCount;
    public int EndCount => m_endCount;

    /// <summary>
    /// Sum of <see cref="BeginCount"/> and <see cref="EndCount"/>.
    /// </summary>
    public int TotalCount => BeginCount + EndCount;

    public IntPtr Handle => m_handle;

    /// <summary>
    /// Allocates the native expansion for the given act.
    /// </summary>
    /// <param name="act">Act to expand</param>
    /// <param name="resolution">Motion resolution constraints for computation</param>
    /// <param name="pathUnit">Value passed through to the native expansion</param>
    /// <param name="handle">Native pointer passed through to the native expansion</param>
    public NativeMotionHandle(in CoreInterop.ExpansionAct act, in CoreInterop.MotionResolution resolution, double pathUnit, IntPtr handle) {
        m_handle = CoreInterop.ExpansionNew(
            in act,
            in resolution,
            pathUnit,
            handle,
            out m_beginCount,
            out m_endCount);

        if (m_handle == IntPtr.Zero)
            throw new OutOfMemoryException(SR.FailedToAllocateNativeMemoryForKernel);

        ++LiveInstanceCount;
    }

    /// <summary>
    /// true when the last reconfiguration reported result code 2.
    /// </summary>
    public bool IsTruncated { get; private set; }

    /// <summary>
    /// Splits the existing native expansion again and refreshes the counts.
    /// </summary>
    public void Reconfigure(int splitCount, in CoreInterop.MotionResolution resolution, IntPtr buffer, int capacity) {
        ObjectDisposedException.ThrowIf(m_handle == IntPtr.Zero, this);
        int result = CoreInterop.ExpansionResplit(
            m_handle,
            splitCount,
            in resolution,
            buffer,
            capacity,
            out int beginCount,
            out int endCount);
        if (result == 0) {
            throw new OutOfMemoryException(StringTable.CachedText231());
        }
        m_beginCount = beginCount;
        m_endCount = endCount;
        IsTruncated = result == 2;
    }

    /// <summary>
    /// Continues the existing native expansion and refreshes the counts.
    /// </summary>
    public void Reconfigure(IntPtr buffer, int capacity) {
        ObjectDisposedException.ThrowIf(m_handle == IntPtr.Zero, this);
        int result = CoreInterop.ExpansionContinue(
            m_handle,
            buffer,
            capacity,
            out int beginCount,
            out int endCount);
        if (result == 0) {
            throw new OutOfMemoryException(StringTable.CachedText232());
        }
        m_beginCount = beginCount;
        m_endCount = endCount;
        IsTruncated = result == 2;
    }

    /// <summary>
    /// Releases the native memory and decrements the live instance counter.  Harmless to call multiple times.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Safety net that fires if a caller forgets to call Dispose; releases the native memory.
    /// </summary>
    ~NativeMotionHandle() {
        Dispose(false);
    }

    void Dispose(bool disposing) {
        // If not yet disposed, m_handle != IntPtr.Zero
        if (m_handle == IntPtr.Zero)
            return;
        CoreInterop.ExpansionDelete(m_handle);
        // After disposed, set m_handle to IntPtr.Zero
        m_handle = IntPtr.Zero;
        if (disposing)
            --LiveInstanceCount;
    }
}
