using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using DrameLio.Xyzabc;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// Rotary-axis-position syntax piece.
/// For a sentence flagged as a rotary-position order, the rotary angles are
/// solved from the axial normal of the previous tilt matrix by the machine
/// kinematics; explicitly given rotary axes override the solved values.
/// The angles are written, together with the previous machine position,
/// into the machine coordinate object of the sentence, and the mode object
/// is set. When the machine kinematics, the axis configuration or the rotary
/// axes are missing, when no tilted working plane is active, or when the
/// orientation cannot be solved, an error is reported and nothing is transformed.
/// </summary>
public class G53p1RotaryPositionSyntax : ISituNcSyntax
{
    /// <summary>The registration into <see cref="XFactory"/>.</summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(
            XName,
            static (el, dir, rel, pg, args) => new G53p1RotaryPositionSyntax(el));
    }

    /// <summary>The XML kind name.</summary>
    public static string XName => StringTable.RotaryPositionXName();

    /// <summary>Makes the XML source.</summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    /// <summary>The piece name.</summary>
    public string Name => XName;

    /// <summary>Creates the syntax.</summary>
    public G53p1RotaryPositionSyntax()
    {
    }

    /// <summary>Restores from its XML source (property-less kind).</summary>
    public G53p1RotaryPositionSyntax(XElement src)
    {
    }

    /// <summary>
    /// Resolves the rotary-axis positions of a flagged sentence and writes them
    /// into its machine coordinate object. On rejection an error is reported,
    /// the flag is removed and the sentence is passed through.
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject pieceJson = syntaxPieceNode.Value.JsonObject;
        JsonObject positionJson = pieceJson[StringTable.CachedText293()]?.AsObject();
        if (positionJson == null)
        {
            return;
        }

        // Only sentences carrying the rotary-position flag are handled.
        if (!HasRotaryFlag(positionJson))
        {
            return;
        }

        IMachineKinematics gkc = ncDependencyList.OfType<IMachineKinematics>().FirstOrDefault();
        if (gkc is null)
        {
            // Without a machine model the rotary angles cannot be solved.
            ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, StringTable.KinematicsMissingCode()
                , FormattableStringFactory.Create(StringTable.KinematicsMissingFormat(), StringTable.KinematicsTypeName()));
            ReleaseFlag(positionJson, pieceJson);

            return;
        }

        // A working plane tilted from its initial orientation is required.
        mat4d_t previousTiltMat = TiltTransformUtil.FindPreviousTiltMat(syntaxPieceNode);
        string mode = TiltTransformUtil.GetCurrentMode(pieceJson) ?? TiltTransformUtil.FindPreviousMode(syntaxPieceNode);
        if (mode == null || mode == StringTable.ContinueFrameMode() || TiltTransformUtil.IsPlainGeometryFrame(mode))
        {
            ncDiagnosticProgress?.ValidationError(syntaxPieceNode.Value, StringTable.PlainFrameCode()
                , StringTable.PlainFrameMessage());
            ReleaseFlag(positionJson, pieceJson);

            return;
        }

        IMachineAxisConfig mac = ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
        if (mac is null)
        {
            ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, StringTable.AxisConfigMissingCode()
                , FormattableStringFactory.Create(StringTable.AxisConfigMissingFormat(), StringTable.AxisConfigTypeName()));
            ReleaseFlag(positionJson, pieceJson);

            return;
        }

        string[] rotaryAxes = RotaryAxisUtil.GetRotaryAxes(mac);
        if (rotaryAxes.Length == 0)
        {
            ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, StringTable.NoRotaryAxesCode()
                , FormattableStringFactory.Create(StringTable.NoRotaryAxesFormat(), StringTable.AxisConfigTypeName()));
            ReleaseFlag(positionJson, pieceJson);

            return;
        }

        // The rotary axis keys given in the sentence.
        double? specifiedA = RotaryAxisUtil.ConsumeAxis(positionJson, StringTable.CachedText155(), syntaxPieceNode.Value, ncDiagnosticProgress);
        double? specifiedB = RotaryAxisUtil.ConsumeAxis(positionJson, StringTable.CachedText156(), syntaxPieceNode.Value, ncDiagnosticProgress);
        double? specifiedC = RotaryAxisUtil.ConsumeAxis(positionJson, StringTable.CachedText157(), syntaxPieceNode.Value, ncDiagnosticProgress);
        bool axisSpecified = specifiedA is not null || specifiedB is not null || specifiedC is not null;
        bool isSolved = gkc.OrientationToMcAbc(previousTiltMat.AxialNormal
                , StrokeLimitUtil.RotaryTravel(ncDependencyList), out vec3d_t solved);
        if (!isSolved && !axisSpecified)
        {
            ncDiagnosticProgress?.ValidationError(syntaxPieceNode.Value, StringTable.OrientationUnsolvedCode()
                , StringTable.OrientationUnsolvedMessage());
            ReleaseFlag(positionJson, pieceJson);

            return;
        }

        vec3d_t solvedDeg = isSolved
            ? new vec3d_t(MathUtil.ToDeg(solved.X), MathUtil.ToDeg(solved.Y), MathUtil.ToDeg(solved.Z))
            : vec3d_t.NaN;
        if (specifiedA is not null)
        {
            solvedDeg.x = specifiedA.Value;
        }

        if (specifiedB is not null)
        {
            solvedDeg.y = specifiedB.Value;
        }

        if (specifiedC is not null)
        {
            solvedDeg.z = specifiedC.Value;
        }

        // The previous machine position.
        vec3d_t mcMach = ProgramXyzUtil.FindPreviousMc(syntaxPieceNode) ?? vec3d_t.Zero;

        // The linear axes keep their given values; missing ones take the previous position.
        JsonObject mch = pieceJson[StringTable.MachineCoordinateKey()]?.AsObject();
        if (mch is null)
        {
            mch = new JsonObject();
        }

        if (mch.Parent is null)
        {
            pieceJson[StringTable.MachineCoordinateKey()] = mch;
        }

        if (mch[StringTable.CachedText152()] is null)
        {
            mch[StringTable.CachedText152()] = mcMach.X;
        }

        if (mch[StringTable.CachedText153()] is null)
        {
            mch[StringTable.CachedText153()] = mcMach.Y;
        }

        if (mch[StringTable.CachedText154()] is null)
        {
            mch[StringTable.CachedText154()] = mcMach.Z;
        }

        // A NaN (no representation) component is left unspecified (no key).
        foreach (string axis in rotaryAxes)
        {
            double value = axis switch
            {
                var a when a == StringTable.CachedText155() => solvedDeg.X,
                var a when a == StringTable.CachedText156() => solvedDeg.Y,
                var a when a == StringTable.CachedText157() => solvedDeg.Z,
                _ => double.NaN,
            };

            if (!double.IsNaN(value))
            {
                mch[axis] = value;
            }
        }

        pieceJson[StringTable.CachedText294()] = new JsonObject
        {
            [StringTable.CachedText295()] = StringTable.TranslateMchMode(),
            [StringTable.ModePartKey()] = true,
            [StringTable.ModeSourceKey()] = StringTable.CachedString840(),
        };
        ReleaseFlag(positionJson, pieceJson);
    }

    // Removes the rotary-position flag and prunes the empty entries of the piece.
    private static void ReleaseFlag(JsonObject positionJson, JsonObject pieceJson)
    {
        SoftNcUtil.RemoveFlagFromArray(positionJson, StringTable.CachedString840());
        SoftNcUtil.PruneEmptyEntries(pieceJson);
    }

    // True when the flag array holds the rotary-position flag.
    private static bool HasRotaryFlag(JsonObject positionJson)
    {
        JsonArray flags = positionJson?[StringTable.CachedText306()] as JsonArray;
        if (flags is null)
        {
            return false;
        }

        foreach (JsonNode w in flags)
        {
            if (w?.GetValue<string>() is { } s
                && s.Equals(StringTable.CachedString840(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
