/*
 * One native handle, made in the constructor, is used by every native call and freed once by the
 * finalizer, which then zeroes it; GC.KeepAlive after each call stops finalization while native
 * code still uses the handle.
 */
using System;
using Hi.Geom;
using Hi.Common;
using App.Motion;
using App.Localization;

namespace Hi.Motion.MatValves
{
    public class StepMotionValve : IMotionValve
    {
        nint _handle;

        public StepMotionValve()
        {
            _handle = NativeMotionApi.StepMotionValveNew();
            // A zero handle means native allocation failed, so construction stops here.
            if (_handle == IntPtr.Zero) {
                throw new OutOfMemoryException(StringTable.GetString2532());
            }
        }

        ~StepMotionValve() { // finalizer
            if (_handle != IntPtr.Zero) {
                NativeMotionApi.StepMotionValveDelete(_handle);
                _handle = IntPtr.Zero;
            }
        }

        public void ClearState()
        {
            NativeMotionApi.StepMotionValveClear(_handle);

            GC.KeepAlive(this);
        }

        public SeqPair<mat4d_t> Step(mat4d_t at)
        {
            int success;
            mat4d_t d; mat4d_t e;
            success = NativeMotionApi.StepMotionValveStep(_handle, in at, out d, out e);

            GC.KeepAlive(this);

            // Zero from the native step signals failure; otherwise d and e are returned in that
            // order.
            if (success == 0) return null;
            else return new SeqPair<mat4d_t>(d, e);
        }
    }
}
