/*
 * Converts an in-memory act into the native ExpansionAct block. Each known act class maps to its
 * own ProfileCode. A duration, when there is one, goes into StartOffset as TimeSpan ticks. Any
 * other value goes into Feedrate, ActKind, EndOffset, Normals or Points. Line and arc motion and
 * contour acts build their blocks through their own conversion methods. A null act and any
 * unmatched type both produce an Option0 block.
 */
using Hi.Geom;
using DrameLio.Acts;
using App.Selection;

namespace App.Motion;

internal static class ActConverter {

    /// <summary>
    /// Sets only ActId (the code's integer value), StartOffset and an identity Frame. Every other
    /// field keeps its default, and the caller fills in the payload the act type needs.
    /// </summary>
    internal static CoreInterop.ExpansionAct CreateBlock(ProfileCode code, long startOffset = 0L) {
        return new CoreInterop.ExpansionAct {
            ActId = (int)code,
            StartOffset = startOffset,
            Frame = mat4d_t.Idt
        };
    }

    /// <summary>
    /// The switch takes the first case that matches, from top to bottom. The IActTooling and
    /// IActDuration cases must therefore stay after the concrete classes. ActToolingStep, for
    /// example, implements both interfaces, and moving those cases up would catch it before its own
    /// case.
    /// </summary>
    internal static CoreInterop.ExpansionAct ToBlock(IAct act) {
        CoreInterop.ExpansionAct block;
        switch (act) {
            // A null act gets the same Option0 block as an unrecognized type.
            case null:
                return CreateBlock(ProfileCode.Option0);
            case ActRapid rapid:
                block = CreateBlock(ProfileCode.Option2);
                // The Feedrate field also carries scalars that are not feedrates. Below it holds
                // SpindleSpeed_radds for a spindle speed and Angle_rad for a spindle orientation.
                block.Feedrate = rapid.CommandedClFeedrate_mmds;
                return block;
            case ActFeedrate feedrate:
                block = CreateBlock(ProfileCode.Option1);
                block.Feedrate = feedrate.CommandedClFeedrate_mmds;
                return block;
            case ActSpindleDirection spindleDirection:
                block = CreateBlock(ProfileCode.Option4);
                // The spindle direction enum is stored as its integer value in ActKind.
                block.ActKind = (int)spindleDirection.SpindleDirection;
                return block;
            case ActSpindleSpeed spindleSpeed:
                block = CreateBlock(ProfileCode.Option3);
                block.Feedrate = spindleSpeed.SpindleSpeed_radds;
                return block;
            case ActSpindleOrientation spindleOrientation:
                block = CreateBlock(ProfileCode.Option5);
                block.Feedrate = spindleOrientation.Angle_rad;
                return block;
            case ActDelay delay:
                // A delay carries only its length, stored as ticks in StartOffset. A 1.5 s delay,
                // for example, gives 15,000,000.
                return CreateBlock(ProfileCode.Option6, delay.ActDuration.Ticks);
            case ActMcXyzStep mcXyzStep:
                block = CreateBlock(ProfileCode.Option7, mcXyzStep.ActDuration.Ticks);
                // The xyz value is written into the Normals buffer through a reference that
                // UnsafeSpans.AsRef types as vec3d_t. The xyzabc and CL positions below go into
                // Points as dvec3d_t instead.
                UnsafeSpans.AsRef<CoreInterop.Vec3Buffer, vec3d_t>(ref block.Normals) = mcXyzStep.McXyz;
                return block;
            case ActMcXyzabcStep mcXyzabcStep:
                block = CreateBlock(ProfileCode.Option8, mcXyzabcStep.ActDuration.Ticks);
                UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref block.Points) = mcXyzabcStep.McXyzabc;
                return block;
            case ActClStep clStep:
                block = CreateBlock(ProfileCode.Option9, clStep.ActDuration.Ticks);
                UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref block.Points) = clStep.Cl;
                return block;
            case ActClTeleport clTeleport:
                block = CreateBlock(ProfileCode.Option10, clTeleport.ActDuration.Ticks);
                UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref block.Points) = clTeleport.Position;
                return block;
            case ActMcXyzabcTeleport mcXyzabcTeleport:
                // Teleport acts have no duration, so StartOffset stays 0.
                block = CreateBlock(ProfileCode.Option11);
                UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref block.Points) = mcXyzabcTeleport.McXyzabc;
                return block;
            case ActToolingStep toolingStep:
                block = CreateBlock(ProfileCode.Option12, toolingStep.ActDuration.Ticks);
                block.ActKind = toolingStep.ToolId;
                return block;
            case ActToolingTeleport toolingTeleport:
                block = CreateBlock(ProfileCode.Option13);
                block.ActKind = toolingTeleport.ToolId;
                return block;
            case ActCooling cooling:
                block = CreateBlock(ProfileCode.Option14);
                block.ActKind = (int)cooling.Mode;
                return block;
            case ActActualTimecode actualTimecode:
                block = CreateBlock(ProfileCode.Option15);
                // A timecode is stored as ticks in EndOffset, not in StartOffset.
                block.EndOffset = actualTimecode.ActualTimecode.Ticks;
                return block;
            case ActActualDateTime actualDateTime:
                block = CreateBlock(ProfileCode.Option16);
                block.EndOffset = actualDateTime.ActualDateTime.Ticks;
                // The DateTime Kind is stored next to the ticks so the native side can tell a UTC
                // value from a local or unspecified one.
                block.ActKind = (int)actualDateTime.ActualDateTime.Kind;
                return block;
            case ActData data:
                block = CreateBlock(ProfileCode.Option17);
                // Only whether data is present is passed on, as 1 or 0. The data itself is not
                // copied into the block.
                block.ActKind = data.Data != null ? 1 : 0;
                return block;
            case ActLineBegin:
                return CreateBlock(ProfileCode.Option18);
            case ActLineEnd:
                return CreateBlock(ProfileCode.Option19);
            case ActLineCsScript:
                return CreateBlock(ProfileCode.Option20);
            case ActHiddenStateChanged:
                return CreateBlock(ProfileCode.Option21);
            case ActIntentionalSkip:
                return CreateBlock(ProfileCode.Option22);
            case ActUnknownSkip:
                return CreateBlock(ProfileCode.Option23);
            // Arc, linear and contour acts each produce their whole block, frame included, through
            // their own method.
            case ActClLinear clLinear:
                return clLinear.CreateMotionBlock();
            case ActClArc clArc:
                return clArc.ToNativeArc();
            case ActClLinearMcXyzabcContour clLinearContour:
                return clLinearContour.ToNativeMotionBlock();
            case ActClArcMcXyzabcContour clArcContour:
                return clArcContour.ToNativeMotionBlock();
            case ActMcXyzLinearContour mcXyzLinearContour:
                return mcXyzLinearContour.CreateNativeAct();
            case ActMcXyzabcLinearContour mcXyzabcLinearContour:
                return mcXyzabcLinearContour.ToNativeParams();
            case ActMcXyzSpiralContour mcXyzSpiralContour:
                return mcXyzSpiralContour.CreateNativeAct();
            case ActMcPolarLinearContour mcPolarLinearContour:
                return mcPolarLinearContour.BuildNativeArgs();
            case ActMcPolarSpiralContour mcPolarSpiralContour:
                return mcPolarSpiralContour.ToNativeParams();
            // Any other tooling act takes the code of ActToolingStep when it has a duration, and
            // the code of ActToolingTeleport when it does not.
            case IActTooling tooling:
                block = tooling is IActDuration toolingDuration
                    ? CreateBlock(ProfileCode.Option12, toolingDuration.ActDuration.Ticks)
                    : CreateBlock(ProfileCode.Option13);
                block.ActKind = tooling.ToolId;
                return block;
            // Any remaining act that has a duration is encoded like a delay.
            case IActDuration duration:
                return CreateBlock(ProfileCode.Option6, duration.ActDuration.Ticks);
            default:
                return CreateBlock(ProfileCode.Option0);
        }
    }
}
