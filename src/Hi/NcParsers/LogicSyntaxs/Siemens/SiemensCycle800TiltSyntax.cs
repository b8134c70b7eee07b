/*
 * Turns a CYCLE800 call found in a piece's antecedent into a tilt transform on the same piece.
 * With no arguments, or a zero mode, the transform is reset to identity. Otherwise numeric
 * arguments are parsed and a rotation is built from them, composed with the offsets, and
 * optionally with the prior tilt. The result is written as an Instance section plus a composed
 * rotation. When the return mode asks for it and machine kinematics and rotary axes are present,
 * target rotary axis angles are added under ApplyArguments together with a Consequent request.
 * Each exit path except the two warnings removes the Instance invocation from the antecedent.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using DrameLio.Xyzabc;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Geom;

namespace Hi.NcParsers.LogicSyntaxs.Siemens;

public class SiemensCycle800TiltSyntax : ISituNcSyntax, IMakeXmlSource
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, e, f, g, h) => new SiemensCycle800TiltSyntax());
    }
    public static string XName => nameof(SiemensCycle800TiltSyntax);
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }
    public SiemensCycle800TiltSyntax() { }
    public SiemensCycle800TiltSyntax(XElement src) { }
    public string Name => XName;
    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jObj = syntaxPieceNode.Value.JsonObject;
        var antecedent = jObj[SepConst.JsonConst.Antecedent]?.AsObject();
        if (antecedent is not JsonObject call) return;
        if (call[SepConst.Instance] is not JsonObject section) return;

        var args = (section[SepConst.Args] as JsonArray)?.Select(e => e?.GetValue<string>() ?? SepConst.Emp).ToList();
        // The second argument is the mode text, with quotes and spaces trimmed; it stays text and
        // is never parsed as a number.
        var mode = args is { Count: > 1 } ? args[1].Trim('"', ' ') : SepConst.Emp;

        // Reset happens when there are no arguments, when there is a single argument equal to
        // SepConst.Zero, or when the mode is SepConst.Zero.
        if (args is not { Count: > 0 } || (args is [var a0] && a0.Trim() == SepConst.Zero) || mode == SepConst.Zero)
        {
            jObj.WriteSection(TiltTransformUtil.Reset, null);
            jObj.ComposeRotation(mat4d_t.Idt);
            RemoveInvocation(antecedent, jObj);
            return;
        }

        // Exactly 10 arguments pass this check, yet indices 10 to 13 are still read below;
        // TryParseNumbers leaves them at 0, so zero offset and return mode then default to 0.
        if (args.Count < 10)
        {
            ncDiagnosticProgress?.ValidationWarningFmt(
                syntaxPieceNode.Value,
                SyntaxWarn.CcCycle800Tilt1,
                $"CYCLE800 requires 10 arguments. source args count={args.Count}.");
            return;
        }

        if (!TryParseNumbers(args, out var n))
        {
            ncDiagnosticProgress?.ValidationWarning(
                syntaxPieceNode.Value,
                SyntaxWarn.CcCycle800Tilt2,
                SyntaxWarn.CcCycle800Tilt3);
            return;
        }

        // Index map: 2 setting, 3 rotary mode, 4 to 6 offset, 7 to 9 tilt angles in degrees, 10 to
        // 12 zero offset, 13 return mode.
        var setting = (int)n[2];
        var rotaryMode = (int)n[3];
        var offset = new vec3d_t(n[4], n[5], n[6]);
        var tiltX = n[7];
        var tiltY = n[8];
        var tiltZ = n[9];
        var zeroOffset = new vec3d_t(n[10], n[11], n[12]);
        var returnMode = (int)n[13];

        var tiltMat = BuildTiltMat(rotaryMode, tiltX, tiltY, tiltZ);
        // The offset matrix is rightmost, the tilt is in the middle and the zero offset is
        // leftmost in the product.
        var tiltTotal = new mat4d_t(zeroOffset) * tiltMat * new mat4d_t(offset);
        // A setting whose last decimal digit is 1 (for example 1 or 11) builds on the previously
        // active tilt instead of replacing it.
        if (setting % 10 == 1)
            tiltTotal *= FindBaseMat(syntaxPieceNode, jObj);

        var meta = new JsonObject
        {
            [TiltTransformUtil.Mode] = mode,
            [TiltTransformUtil.Setting] = setting,
            [TiltTransformUtil.RotaryMode] = rotaryMode,
            [TiltTransformUtil.OffsetX] = n[4],
            [TiltTransformUtil.OffsetY] = n[5],
            [TiltTransformUtil.OffsetZ] = n[6],
            [TiltTransformUtil.TiltX] = tiltX,
            [TiltTransformUtil.TiltY] = tiltY,
            [TiltTransformUtil.TiltZ] = tiltZ,
            [TiltTransformUtil.ZeroX] = n[10],
            [TiltTransformUtil.ZeroY] = n[11],
            [TiltTransformUtil.ZeroZ] = n[12],
            [TiltTransformUtil.ReturnMode] = returnMode,
        };

        jObj.WriteSection(SepConst.Instance, meta);
        jObj.ComposeRotation(tiltTotal);
        RemoveInvocation(antecedent, jObj);
        WriteTiltCompensation(syntaxPieceNode, jObj, ncDependencyList, ncDiagnosticProgress, tiltTotal, tiltMat, returnMode);
    }

    /// <summary>
    /// Shared by the reset path and the success path, so the call is consumed either way.
    /// </summary>
    private static void RemoveInvocation(JsonObject? antecedent, JsonObject jObj)
    {
        antecedent?.Remove(SepConst.Instance);
        SoftNcUtil.PruneEmptyEntries(jObj);
    }

    /// <summary>
    /// Fills a fixed array of 16 values: index 1 (the mode) and blank entries stay 0, and arguments
    /// past index 15 are ignored. Parsing uses invariant culture, so "1.5" parses but "1,5" fails.
    /// Any one failure returns false.
    /// </summary>
    private static bool TryParseNumbers(List<string> args, out double[] n)
    {
        n = new double[16];
        for (var i = 0; i < n.Length && i < args.Count; i++)
        {
            if (i == 1) continue;
            var text = args[i].Trim();
            if (text.Length == 0) continue;
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Bits 6 and 7 select a family. For family 1 the tilt is Y(tiltY) times Z(tiltX); for family 3
    /// it is Y(tiltY) times X(tiltX). Otherwise bit pairs 0-1, 2-3 and 4-5 pick the first, second
    /// and third axes. Example: 57 is binary 111001, giving first X, second Y and third Z, so the
    /// result is Z(az)·Y(ay)·X(ax).
    /// </summary>
    private static mat4d_t BuildTiltMat(int rotaryMode, double tiltX, double tiltY, double tiltZ)
    {
        var ax = MathUtil.ToRad(tiltX);
        var ay = MathUtil.ToRad(tiltY);
        var az = MathUtil.ToRad(tiltZ);
        var family = (rotaryMode >> 6) & 3;
        if (family is 1)
            return new mat4d_t(vec3d_t.UnitY, ay) * new mat4d_t(vec3d_t.UnitZ, ax);
        if (family is 3)
            return new mat4d_t(vec3d_t.UnitY, ay) * new mat4d_t(vec3d_t.UnitX, ax);
        var first = Axis(rotaryMode & 3);
        var second = Axis((rotaryMode >> 2) & 3);
        var third = Axis((rotaryMode >> 4) & 3);
        return new mat4d_t(third, az) * new mat4d_t(second, ay) * new mat4d_t(first, ax);
    }

    /// <summary>
    /// Codes 0 and 3 both fall through to Z.
    /// </summary>
    private static vec3d_t Axis(int code)
    {
        return code switch
        {
            1 => vec3d_t.UnitX,
            2 => vec3d_t.UnitY,
            _ => vec3d_t.UnitZ,
        };
    }

    /// <summary>
    /// Checks the mode on this piece first; only when the piece has none does it search earlier
    /// pieces. A reset or absent previous mode yields identity.
    /// </summary>
    private static mat4d_t FindBaseMat(LazyLinkedListNode<SyntaxPiece> node, JsonObject jObj)
    {
        var current = TiltTransformUtil.GetCurrentMode(jObj);
        if (current == TiltTransformUtil.Reset) return mat4d_t.Idt;
        if (current is not null) return TransformationUtil.GetTransformBySource(jObj, TransformationUtil.Transform);
        var previous = TiltTransformUtil.FindPreviousMode(node);
        if (previous is null or TiltTransformUtil.Reset) return mat4d_t.Idt;
        return TiltTransformUtil.FindPreviousTiltMat(node);
    }

    private static void WriteTiltCompensation(
        LazyLinkedListNode<SyntaxPiece> node,
        JsonObject jObj,
        List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress,
        mat4d_t tiltTotal,
        mat4d_t tiltMat,
        int returnMode)
    {
        // A return mode of 0 means no rotary axes are positioned.
        if (returnMode == 0) return;
        var z = tiltMat.AxialNormal;
        // Skipped when the tilt alone already points its axial normal along +Z, within 1e-12; the
        // check uses tiltMat, not tiltTotal.
        if (Math.Abs(z.X) < 1e-12 && Math.Abs(z.Y) < 1e-12 && z.Z > 0) return;

        var kinematics = ncDependencyList?.OfType<IMachineKinematics>().FirstOrDefault();
        var config = ncDependencyList?.OfType<IMachineAxisConfig>().FirstOrDefault();
        var axes = config is null ? [] : RotaryAxisUtil.GetRotaryAxes(config);
        if (kinematics is null || axes.Length == 0)
        {
            ncDiagnosticProgress?.ValidationWarningFmt(node.Value, SyntaxWarn.CcCycle800Tilt4, $"CYCLE800で工具軸合わせをするには、{nameof(RotaryAxisUtil.RotaryAxesTag)}を構成として記述してください。");
            return;
        }

        // The orientation solve uses tiltTotal's axial normal and the rotary travel limits; on
        // failure only a warning is emitted, but the transform written above is kept.
        if (!kinematics.OrientationToMcAbc(tiltTotal.AxialNormal, StrokeLimitUtil.RotaryTravel(ncDependencyList), out var abc))
        {
            ncDiagnosticProgress?.ValidationWarning(node.Value, SyntaxWarn.CcCycle800Tilt5, SyntaxWarn.CcCycle800Tilt6);
            return;
        }

        var target = new vec3d_t(MathUtil.ToDeg(abc.X), MathUtil.ToDeg(abc.Y), MathUtil.ToDeg(abc.Z));
        // Falls back to zero when no earlier machine coordinate is found.
        var current = ProgramXyzUtil.FindPreviousMc(node) ?? vec3d_t.Zero;
        var argument = jObj[TransformationUtil.ApplyArguments]?.AsObject() ?? [];
        // A newly created object has no parent, so it must be attached here; an existing one is
        // updated in place.
        if (argument.Parent is null) jObj[TransformationUtil.ApplyArguments] = argument;
        // Previous positions are set only when absent, so values already stored by earlier
        // processing take precedence.
        if (argument[TransformationUtil.PrevP1K] is null) argument[TransformationUtil.PrevP1K] = current.X;
        if (argument[TransformationUtil.PrevP2K] is null) argument[TransformationUtil.PrevP2K] = current.Y;
        if (argument[TransformationUtil.PrevP3K] is null) argument[TransformationUtil.PrevP3K] = current.Z;
        foreach (var axis in axes)
        {
            // Solved angles are converted from radians to degrees. Only axes named P1K, P2K or P3K
            // receive them; other configured axes are skipped by the NaN marker.
            var value = axis switch
            {
                _ when axis == AxisNames.P1K => target.X,
                _ when axis == AxisNames.P2K => target.Y,
                _ when axis == AxisNames.P3K => target.Z,
                _ => double.NaN,
            };
            if (!double.IsNaN(value)) argument[axis] = value;
        }
        // Replaces any existing Consequent with a request for TransformationUtil.ApplyMethod,
        // flagged Drago.
        jObj[SepConst.JsonConst.Consequent] = new JsonObject
        {
            [SepConst.Id] = TransformationUtil.ApplyMethod,
            [TransformationUtil.Drago] = true,
            [SepConst.JsonConst.Flag] = SepConst.Instance
        };
    }
}
