/*
 * Collects one tool's physical data for one set of cutting parameters into a record, reading from
 * the tool and its cutter and falling back to NaN or zero when either is not the milling kind.
 * Callers compare a held pack with IsStaleFor, which checks references, and call Build again when
 * the tool or the parameters object changes. The pack creates its force session and its thermal
 * session lazily, through factories the caller supplies. Each session has its own lock and flag,
 * so each factory runs at most once per pack once it succeeds.
 */
using App.Motion;
using NormeTo;
using Hi.MillingForces.Fittings;
using Hi.Milling.Cutters;
using System;

namespace Hi.Milling.MillingTools;

/// <summary>
/// Per-(tool, para) immutable physics input pack. Analysis methods deconstruct the
/// pack instead of calling the individual getters of the tool and cutter on every call.
/// The pack also caches the native force and thermal sessions built for it.
/// </summary>
/// <param name="Tool">The machining tool.</param>
/// <param name="Para">The cutting parameters.</param>
/// <param name="SpindleMountToToolTipLength">Distance from the spindle mounting face to the tool tip (mm).</param>
/// <param name="ObservationHeightFromToolTip">Point on the cutter axis, relative to the tool tip, where the displacement is observed. <c>NaN</c> when the tool is not a <c>MillingTool</c>.</param>
/// <param name="EffectiveCuttingDiameter_mm">Effective cutting diameter (mm). <c>NaN</c> when the cutter is not a <c>MillingCutter</c>.</param>
/// <param name="BendingPara_umdN">Tip bending compliance (μm/N) taken from <see cref="BeamCompliance"/>; <c>NaN</c> when unavailable.</param>
/// <param name="ZDeflectionPara_umdN">Tip axial (Z) deflection compliance (μm/N) taken from <see cref="BeamCompliance"/>; <c>NaN</c> when unavailable.</param>
/// <param name="BeamCompliance">Beam compliance of the cutter; <c>null</c> when unavailable.</param>
/// <param name="FakeRakeAngle_rad">Fake rake angle (rad). <c>NaN</c> when the cutter is not a <c>MillingCutter</c>.</param>
/// <param name="MinimumUncutChipThickness_mm">Minimum uncut chip thickness (mm) resolved against <paramref name="Para"/>. <c>0</c> when the cutter is not a <c>MillingCutter</c>.</param>
/// <param name="SetupAngle_rad">Setup angle (rad). <c>0</c> when the tool is not a <c>MillingTool</c>.</param>
public sealed record MillingToolPhysicsPack(
    IMachiningTool Tool,
    ICuttingPara Para,
    double SpindleMountToToolTipLength,
    double ObservationHeightFromToolTip,
    double EffectiveCuttingDiameter_mm,
    double BendingPara_umdN,
    double ZDeflectionPara_umdN,
    CutterBeamCompliance BeamCompliance,
    double FakeRakeAngle_rad,
    double MinimumUncutChipThickness_mm,
    double SetupAngle_rad)
{
    private MillingNative.ForceSession forceSession;

    /// <summary>
    /// This flag, not a null check on the session, marks creation, so a factory that returns null
    /// is cached and never called again.
    /// </summary>
    private bool forceSessionCreated;

    private readonly object forceSessionLock = new object();

    private MillingNative.ThermalSession thermalSession;

    private bool thermalSessionCreated;

    private readonly object thermalSessionLock = new object();

    /// <summary>Build a pack from <paramref name="tool"/> and <paramref name="para"/>. Returns <c>null</c> when <paramref name="tool"/> is <c>null</c>.</summary>
    public static MillingToolPhysicsPack Build(IMachiningTool tool, ICuttingPara para)
    {
        if (tool == null)
        {
            return null;
        }
        // The 'as' casts give null for other tool or cutter types, and every later read then falls
        // back through '?.' and '??'.
        MillingTool mt = tool as MillingTool;
        MillingCutter mc = tool.Cutter as MillingCutter;
        double bendingPara = double.NaN;
        double zDeflectionPara = double.NaN;
        CutterBeamCompliance residual = null;
        // Compliance is looked up only for a MillingCutter, so other cutters keep NaN compliance
        // and a null BeamCompliance.
        if (mc != null)
        {
            try
            {
                residual = mc.GetBeamCompliance();
                // A null compliance result also gives NaN, the same as when no lookup is done.
                bendingPara = residual?.TipBendingPara_umdN ?? double.NaN;
                zDeflectionPara = residual?.TipZDeflectionPara_umdN ?? double.NaN;
            }
            catch (Exception)
            {
                // Compliance lookup failed; fall back to no compliance.
                residual = null;
                // The catch resets all three values, so a failure after residual was assigned
                // cannot leave an object paired with NaN parameters.
                bendingPara = double.NaN;
                zDeflectionPara = double.NaN;
            }
        }
        double spindleMountToTooTipLength = tool.SpindleMountToToolTipLength;
        double observationHeight = mt?.ObservationHeightFromToolTip ?? double.NaN;
        double effDiameter = mc?.EffectiveCuttingDiameter_mm ?? double.NaN;
        double fakeRake = mc?.GetMeanSpanAngle() ?? double.NaN;
        // A non-milling cutter gets 0 here while the other cutter values get NaN, so this field
        // alone cannot tell which cutter kind was used.
        double mUncutThickness = mc?.GetMinimumUncutChipThickness_mm(para) ?? 0;
        double setupAngle = mt?.SetupAngle_rad ?? 0;
        return new MillingToolPhysicsPack(Tool: tool, Para: para, SpindleMountToToolTipLength: spindleMountToTooTipLength, ObservationHeightFromToolTip: observationHeight, EffectiveCuttingDiameter_mm: effDiameter, BendingPara_umdN: bendingPara, ZDeflectionPara_umdN: zDeflectionPara, BeamCompliance: residual, FakeRakeAngle_rad: fakeRake, MinimumUncutChipThickness_mm: mUncutThickness, SetupAngle_rad: setupAngle);
    }

    /// <summary>True when this pack's tool/para references differ from the supplied <paramref name="tool"/> and <paramref name="para"/>, so the pack has to be rebuilt via <see cref="Build"/>.</summary>
    public bool IsStaleFor(IMachiningTool tool, ICuttingPara para)
    {
        // The cast to object forces reference comparison, so a distinct but equal para object
        // still makes the pack stale.
        return (object)Tool != tool || (object)Para != para;
    }

    /// <summary>Returns the cached force session, creating it with <paramref name="d"/> on first use.</summary>
    internal MillingNative.ForceSession GetBeamState(Func<MillingNative.ForceSession> d)
    {
        // Once the session exists, this path returns it without taking the lock.
        if (forceSessionCreated)
        {
            return forceSession;
        }
        lock (forceSessionLock)
        {
            // This second check is needed because a thread that waited on the lock finds the flag
            // set and must not run the factory again.
            if (!forceSessionCreated)
            {
                // If the factory throws, the flag stays false and the next call tries again.
                forceSession = d.Invoke();
                forceSessionCreated = true;
            }
            return forceSession;
        }
    }

    internal MillingNative.ThermalSession A(Func<MillingNative.ThermalSession> d) => GetBeamState(d);

    /// <summary>Returns the cached thermal session, creating it with <paramref name="d"/> on first use.</summary>
    internal MillingNative.ThermalSession GetBeamState(Func<MillingNative.ThermalSession> d)
    {
        // The thermal cache follows the same steps as the force cache, with its own lock, so the
        // two sessions never block each other.
        if (thermalSessionCreated)
        {
            return thermalSession;
        }
        lock (thermalSessionLock)
        {
            if (!thermalSessionCreated)
            {
                thermalSession = d.Invoke();
                thermalSessionCreated = true;
            }
            return thermalSession;
        }
    }
}
