using System;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// RAII helper: while this handle is alive, <see cref="StepBrief"/> for the owning step is kept
    /// resident.
    /// 直接构造是不允许的。
    /// </summary>
    public readonly struct StepBriefPin : IDisposable
    {
        private readonly MachiningStep.PinHandle _pinHandle;

        internal StepBriefPin(MachiningStep.PinHandle pinHandle)
        {
            _pinHandle = pinHandle;
        }

        public void Dispose()
        {
            MachiningStep.ReleasePin(in _pinHandle);
        }
    }
}
