/*
 * Wraps one native cl_machining_valve handle: the constructor creates it, each member forwards to
 * the matching NativeMotionApi entry, and the finalizer deletes it. Each step returns a SeqPair of
 * the two output matrices, or null when the native step returns zero.
 */
using System;
using App.Localization;
using App.Motion;
using Hi.Common;
using Hi.Geom;

namespace Hi.Motion.MatValves;

/// <summary>
/// 可加工位姿的输出。
/// </summary>
public class ClMachiningValve : IMotionValve
{
    /// <summary>
    /// The handle is nonzero from construction until the finalizer deletes it; the finalizer then
    /// resets it to zero, which keeps it from being deleted a second time.
    /// </summary>
    nint _handle;
    internal nint GetHandle() => _handle;
    public ClMachiningValve()
    {
        _handle = NativeMotionApi.ClMachiningValveNew();
        if(_handle == nint.Zero)
        {
            throw new OutOfMemoryException(StringTable.Yr());
        }
    }

    ~ClMachiningValve()
    {
        if(_handle != nint.Zero)
        {
            NativeMotionApi.ClMachiningValveDelete(_handle);
            _handle = nint.Zero;
        }
    }

    public void ClearState()
    {
        NativeMotionApi.ClMachiningValveClear(_handle);
        // Calling KeepAlive after each native call keeps this object reachable until the call
        // returns, so the finalizer cannot delete the handle while native code is still using it.
        GC.KeepAlive(this);
    }

    public void ResetRememberedTurn()
    {
        NativeMotionApi.ClMachiningValveResetRememberedTurn(_handle);
        GC.KeepAlive(this);
    }

    public SeqPair<mat4d_t> Step(dvec3d_t cl)
    {
        int result = NativeMotionApi.ClMachiningValveStepCl(_handle, in cl, out mat4d_t p2, out mat4d_t p3);
        GC.KeepAlive(this);
        if(result == 0)
        {
            return null;
        }

        SeqPair<mat4d_t> seqPair = new(p2, p3);
        return seqPair;
    }

    public SeqPair<mat4d_t> Step(mat4d_t at)
    {
        int result = NativeMotionApi.ClMachiningValveStep(_handle, in at, out mat4d_t p2, out mat4d_t p3);
        GC.KeepAlive(this);
        if(result == 0)
        {
            return null;
        }

        SeqPair<mat4d_t> seqPair = new(p2, p3);
        return seqPair;
    }

    /// <summary>
    /// 是否“旋转铣削”。
    /// </summary>
    public bool IsSpinMachining
    {
        get
        {
            int d = NativeMotionApi.ClMachiningValveGetIsSpinMachining(_handle);
            GC.KeepAlive(this);
            return d != 0;
        }
        set
        {
            NativeMotionApi.ClMachiningValveSetIsSpinMachining(_handle, value ? 1 : 0);
            GC.KeepAlive(this);
        }
    }
}
