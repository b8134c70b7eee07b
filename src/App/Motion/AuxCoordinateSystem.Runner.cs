/*
 * Keeps a resolution for a later one-shot pickup. SetResolution stores a pending value, and
 * TakeResolution hands it out once and then clears it. CachedResolution, IsActive and Index are
 * plain state kept alongside it.
 */
using System.Runtime.CompilerServices;

namespace App.Motion;

internal sealed class ResolutionState
{
    internal CoreInterop.MotionResolution? CachedResolution;
    private CoreInterop.MotionResolution? pendingResolution;

    internal bool IsActive { get; set; }
    internal int? Index { get; set; }

    internal void SetResolution(in CoreInterop.MotionResolution resolution)
    {
        pendingResolution = resolution;
    }

    /// <summary>
    /// After one successful take, a second call with no new SetResolution in between returns false
    /// and a default resolution.
    /// </summary>
    internal bool TakeResolution(out CoreInterop.MotionResolution resolution)
    {
        resolution = pendingResolution.GetValueOrDefault();
        bool hasResolution = pendingResolution.HasValue;
        pendingResolution = null;
        return hasResolution;
    }
}
