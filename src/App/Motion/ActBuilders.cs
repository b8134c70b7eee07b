/*
 * Turns a motion act into CL, XYZ or XYZABC steps through one generic Build. Build uses the act's
 * managed generator when no ResolutionState is given or the resolution has no native form;
 * otherwise it creates a native expansion, copies its steps out, and after each yielded step asks
 * the state for a new resolution and re-splits the rest. state.Index tells the consumer how many
 * steps remain: null during managed generation and 0 at the end. state.IsActive is true only while
 * a native expansion is live.
 */
using DrameLio.Acts;
using DrameLio.MachiningMotionResolutionUtils;
using DrameLio.Xyzabc;
using Hi.Geom;

namespace App.Motion;

/// <summary>
/// Splits the motion acts into steps. Without a <see cref="ResolutionState"/> an act's own managed
/// generator gives the steps. With one (the resolution may change while the steps are consumed) the
/// act is expanded natively, and a resolution set on the state re-splits the rest of the act.
/// </summary>
internal static class ActBuilders
{
    /// <summary>
    /// CL and XYZ steps use tool height 0 and no solver; each native step's index becomes the
    /// step's TimeSpan in ticks.
    /// </summary>
    internal static IEnumerable<ActClStep> BuildClSteps(IAct act, IMachiningMotionResolution ncResolution, Func<IEnumerable<ActClStep>> generator, ResolutionState? state)
        => Build<CoreInterop.ClStep, ActClStep>(act, ncResolution, 0d, 0, null, generator, state, CoreInterop.ActExpansionCopyClSteps, s => new ActClStep(s.ClPoint, TimeSpan.FromTicks(s.ClIndex)));

    internal static IEnumerable<ActMcXyzStep> BuildXyzSteps(IAct act, IMachiningMotionResolution ncResolution, Func<IEnumerable<ActMcXyzStep>> generator, ResolutionState? state)
        => Build<CoreInterop.McXyzStep, ActMcXyzStep>(act, ncResolution, 0d, 0, null, generator, state, CoreInterop.ActExpansionCopyMcXyzSteps, s => new ActMcXyzStep(s.McXyzPoint, TimeSpan.FromTicks(s.McXyzIndex)));

    /// <param name="kinematicsGetter">The machine kinematics the act converts with; its native solver goes to the expansion.</param>
    /// <param name="requiresKinematics">The act can't be expanded natively without a native solver.</param>
    /// <param name="nativeAllowed">Whether the act can be expanded natively now; null for always.</param>
    internal static IEnumerable<ActMcXyzabcStep> BuildXyzabcSteps(IAct act, Func<IMachineKinematics>? kinematicsGetter, bool requiresKinematics, Func<bool>? nativeAllowed,
        IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object>? coordinateConversionFailedAction,
        Func<IEnumerable<ActMcXyzabcStep>> generator, ResolutionState? state)
    {
        // 0 when there is no getter or the kinematics are not an XyzabcSolver.
        nint solver = (kinematicsGetter?.Invoke() as XyzabcSolver)?.GetNativeHandle() ?? 0;
        // Dropping the state makes Build use the managed generator.
        if ((requiresKinematics && solver == 0) || nativeAllowed?.Invoke() == false)
            state = null;
        return Build<CoreInterop.McAbcStep, ActMcXyzabcStep>(act, ncResolution, spindleMountToToolTipLength, solver, coordinateConversionFailedAction, generator, state,
            CoreInterop.ActExpansionCopyMcXyzabcSteps, s => new ActMcXyzabcStep(s.McAbcPoint, TimeSpan.FromTicks(s.McAbcIndex)));
    }

    /// <summary>
    /// On false, source is null.
    /// </summary>
    internal static bool TryAsXyzContour(IActMcXyzContour act, out IMcXyzStepSource source)
        => (source = (act as IMcXyzStepSource)!) != null;

    internal static bool TryAsXyzabcContour(IActMcXyzabcContour act, out IMcXyzabcStepSource source)
        => (source = (act as IMcXyzabcStepSource)!) != null;

    /// <summary>The native form of a motion resolution.</summary>
    internal static bool TryResolveMotion(IMachiningMotionResolution? ncResolution, out CoreInterop.MotionResolution resolution)
    {
        // Only these three resolution types have a native form; any other gives false and Build
        // falls back to the generator.
        switch (ncResolution)
        {
            case FixedMachiningMotionResolution fixedResolution:
                resolution = fixedResolution.ToLibraryState();
                return true;
            case FeedPerCycleMachiningMotionResolution perCycle:
                resolution = perCycle.ToLibraryState();
                return true;
            case FeedPerToothMachiningMotionResolution perTooth:
                resolution = perTooth.ToLibraryState();
                return true;
            default:
                resolution = default;
                return false;
        }
    }

    /// <summary>
    /// Called with null and capacity 0 it gives the step count; Take relies on this.
    /// </summary>
    private delegate int CopySteps<TNative>(nint expansion, int flags, TNative[]? steps, int capacity);

    private static IEnumerable<TStep> Build<TNative, TStep>(IAct act, IMachiningMotionResolution ncResolution, double toolHeight_mm, nint solver,
        Action<object>? conversionFailed, Func<IEnumerable<TStep>> generator, ResolutionState? state, CopySteps<TNative> copy, Func<TNative, TStep> toStep)
    {
        if (state == null || !TryResolveMotion(ncResolution, out var resolution))
        {
            // Null Index marks managed generation, where the remaining count is unknown.
            if (state != null)
                state.Index = null;
            foreach (var step in generator())
                yield return step;
            if (state != null)
                state.Index = 0;
            yield break;
        }
        // A resolution cached on the state takes the place of the act's own.
        if (state.CachedResolution is { } cached)
            resolution = cached;
        var block = ActConverter.ToBlock(act);
        nint expansion = CoreInterop.ExpansionNew(in block, in resolution, toolHeight_mm, solver, out _, out _);
        if (expansion == 0)
            throw new OutOfMemoryException(nameof(CoreInterop.ExpansionNew));
        try
        {
            state.IsActive = true;
            var steps = Take(expansion, copy, conversionFailed);
            for (int i = 0; i < steps.Length;)
            {
                // Steps left after this one: with five steps, the first yield sets 4 and the last
                // 0.
                state.Index = steps.Length - i - 1;
                yield return toStep(steps[i++]);
                // A new resolution re-splits the expansion from position i, and the loop restarts
                // at 0 over the newly copied array; nothing is re-split after the last step.
                if (i < steps.Length && state.TakeResolution(out var next))
                {
                    CoreInterop.ExpansionResplit(expansion, i, in next, solver, 0, out _, out _);
                    steps = Take(expansion, copy, conversionFailed);
                    i = 0;
                }
            }
            state.Index = 0;
        }
        finally
        {
            state.IsActive = false;
            CoreInterop.ExpansionDelete(expansion);
        }
    }

    /// <summary>
    /// Two calls: the first gets the count, the second fills an array of that size; refused points
    /// go to conversionFailed only when it is given.
    /// </summary>
    private static TNative[] Take<TNative>(nint expansion, CopySteps<TNative> copy, Action<object>? conversionFailed)
    {
        var steps = new TNative[copy(expansion, 0, null, 0)];
        copy(expansion, 0, steps, steps.Length);
        int refusedCount = CoreInterop.ActExpansionCopyRefused(expansion, 0, null!, 0);
        if (refusedCount > 0 && conversionFailed != null)
        {
            var refused = new CoreInterop.RefusedStep[refusedCount];
            CoreInterop.ActExpansionCopyRefused(expansion, 0, refused, refusedCount);
            foreach (var r in refused)
                conversionFailed(r.RefusedPoint);
        }
        return steps;
    }
}
