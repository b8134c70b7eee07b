/*
 * Turns a parsed PLANE block into a tilt section, a composed rotation and, optionally, a rotary
 * positioning move. Build reads the tilt request from the current block section. Without one, the
 * previous state is carried forward. RESET sets the mode to off with an identity rotation. An
 * unsupported mode or an incomplete SPA/SPB/SPC set raises a warning and carries the previous
 * state forward. For SPATIAL, the rotation is built from the three angles and written together
 * with the section. Then the positioning value decides whether ApplyRotaryPositioning solves the
 * rotary axes through the kinematics dependency and writes a target position and a motion entry.
 */
using Hi.NcParsers.Syntaxs;

using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio.Xyzabc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

/// <summary>
/// 平面傾斜 (PLANE) の構文。
/// <para>
/// RESET は回転を解除し、SPATIAL は SPA/SPB/SPC から回転を合成して状態量に書く。
/// 位置決めの指定があれば、機械の運動学から回転軸の目標位置を求めて移動を置く。
/// </para>
/// </summary>
public class HeidenhainPlaneTiltSyntax : ISituNcSyntax
{
    /// <summary>空間角による平面傾斜の語。</summary>
    public const string SpatialTerm = "PLANE SPATIAL";

    /// <summary>位置決め送りのキー。</summary>
    public const string MoveFeedrateKey = "MoveFeedrate";

    #region XML
    public static void Reg( XFactory factory = default )
    {
        // A null factory falls back to the default one, and TryAdd keeps any existing generator
        // for the same name.
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, ( _, _, _, _, _ ) => new HeidenhainPlaneTiltSyntax() );
    }

    /// <summary>当該構文を識別するキー。</summary>
    public static string XName => StringTable.HeidenhainPlaneTiltSyntaxName();

    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
        => new( XName );

    /// <summary>既定コンストラクタ。</summary>
    public HeidenhainPlaneTiltSyntax()
    {
    }

    /// <summary>
    /// The element is ignored because the syntax has no configurable state.
    /// </summary>
    public HeidenhainPlaneTiltSyntax( XElement src )
    {
    }

    /// <inheritdoc/>
    public string Name => XName;
    #endregion

    /// <inheritdoc/>
    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<Dependencys.INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var cur  = json[ StringTable.CachedText293() ]?.AsObject();
        // The pattern also fails when cur itself is null, so lines without a current block section
        // carry forward as well.
        if ( cur?[ StringTable.TiltModeKey() ] is not JsonObject tiltMode ) {
            // 傾斜指定の無い行は直前の状態を引き継ぐ。
            TiltTransformUtil.CarryForwardFromPrevious( syntaxPieceNode, json );
            return;
        }

        var mode = tiltMode[ StringTable.CachedString842() ]?.GetValue<string>();
        if ( mode == StringTable.TiltModeResetText() ) {
            // Disarm runs before the section is written, so the consumed request is gone and the
            // emptied containers are pruned first.
            Disarm( cur!, json );
            TiltTransformUtil.WriteSection( json, StringTable.TiltModeOffText(), default );
            TiltTransformUtil.ComposeRotation( json, mat4d_t.Idt );
            return;
        }
        // An unsupported mode still has its request removed, even though it is not applied.
        if ( mode != StringTable.TiltModeSpatialText() ) {
            // 未対応のモードは警告し、直前の状態を保つ。
            Disarm( cur!, json );
            ncDiagnosticProgress?.UnsupportedWarningFmt( syntaxPieceNode.Value, StringTable.UnsupportedTiltModeCode(),
                        FormattableStringFactory.Create( StringTable.UnsupportedTiltModeFormat(), mode ?? StringTable.UnnamedModeText() ) );
            TiltTransformUtil.CarryForwardFromPrevious( syntaxPieceNode, json );
            return;
        }

        // The reads short-circuit in order A, B, C. All three must be present and numeric, or no
        // rotation is written.
        if ( !TryReadSpatialAngles( tiltMode, StringTable.SpatialAKey(), out var A )
            || !TryReadSpatialAngles( tiltMode, StringTable.SpatialBKey(), out var B )
            || !TryReadSpatialAngles( tiltMode, StringTable.SpatialCKey(), out var C ) ) {
            ncDiagnosticProgress?.ValidationWarning( syntaxPieceNode.Value, StringTable.IncompleteSpatialAnglesCode(),
                        StringTable.IncompleteSpatialAnglesText() );
            TiltTransformUtil.CarryForwardFromPrevious( syntaxPieceNode, json );
            return;
        }

        var sequence     = tiltMode[ StringTable.SequenceKey() ]?.GetValue<string>();
        var rotationKind = tiltMode[ StringTable.RotationKindKey() ]?.GetValue<string>();
        var positioning  = tiltMode[ StringTable.PositioningKey() ]?.GetValue<string>();
        // Retract distance and feedrate are optional and stay null when absent, so they are added
        // to the entry only when given.
        var retract      = SoftNcUtil.GetMachineStateDouble( tiltMode, StringTable.RetractDistanceKey() );
        var feedrate     = SoftNcUtil.GetMachineStateDouble( tiltMode, StringTable.CachedText321() );

        // The rotation is the product Rx(A)·Ry(B)·Rz(C), with the angles given in degrees and
        // converted to radians. For example, A=0, B=90, C=0 gives a pure 90° turn about Y.
        // Reordering the factors changes the result for combined angles.
        var rotation = new mat4d_t( vec3d_t.UnitX, MathUtil.ToRad( A ) )
                     * new mat4d_t( vec3d_t.UnitY, MathUtil.ToRad( B ) )
                     * new mat4d_t( vec3d_t.UnitZ, MathUtil.ToRad( C ) );

        // The entry keeps the angles in degrees as read, plus only the optional fields that were
        // present.
        var entry = new JsonObject
        {
            [ StringTable.SpatialAKey() ] = A, [ StringTable.SpatialBKey() ] = B, [ StringTable.SpatialCKey() ] = C,
        };
        if ( sequence     is { } ) entry[ StringTable.SequenceKey() ]     = sequence;
        if ( rotationKind is { } ) entry[ StringTable.RotationKindKey() ] = rotationKind;
        if ( positioning  is { } ) entry[ StringTable.PositioningKey() ]  = positioning;
        if ( retract  is { } rd ) entry[ StringTable.RetractDistanceKey() ] = rd;
        if ( feedrate is { } fr ) entry[ StringTable.CachedText321() ]      = fr;

        Disarm( cur!, json );
        // The mode value written here is the same one later placed in the motion entry by
        // ApplyRotaryPositioning.
        TiltTransformUtil.WriteSection( json, StringTable.CachedString880(), entry );
        TiltTransformUtil.ComposeRotation( json, rotation );

        // The section and rotation are already written at this point, so positioning controls only
        // whether a move is added. A missing value warns, a stay value adds no move, and a table
        // rotation about the tool axis alone adds no move.
        if ( positioning is null ) {
            ncDiagnosticProgress?.ValidationWarning( syntaxPieceNode.Value, StringTable.MissingPositioningCode(),
                        StringTable.MissingPositioningText() );
            return;
        }
        if ( positioning == StringTable.PositioningStayText() )
            return;
        if ( rotationKind == StringTable.TableRotationText() && IsRotationAboutToolAxisOnly( A, B, C, ncDependencyList ) )
            return;

        ApplyRotaryPositioning( syntaxPieceNode, json, ncDependencyList, ncDiagnosticProgress, rotation, sequence, positioning, feedrate );
    }

    /// <summary>処理済みの傾斜指定を現在ブロックから外し、空になった項目を整理する。</summary>
    static void Disarm( JsonObject cur, JsonObject root )
    {
        cur.Remove( StringTable.TiltModeKey() );
        SoftNcUtil.PruneEmptyEntries( root );
    }

    /// <summary>
    /// Accepts a numeric JSON value or a string parsed with the invariant culture. For example,
    /// "12.5" gives 12.5, while "12,5" fails because NumberStyles.Float allows no group separators.
    /// On failure the angle is left at 0.
    /// </summary>
    static bool TryReadSpatialAngles( JsonObject tiltMode, string key, out double angle )
    {
        angle = 0.0;
        if ( tiltMode[ key ] is not JsonValue v ) return false;
        if ( v.TryGetValue<double>( out var d ) )  { angle = d; return true; }
        if ( v.TryGetValue<string>( out var s ) &&
             double.TryParse( s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dp ) ) { angle = dp; return true; }
        return false;
    }

    /// <summary>回転が工具軸まわりだけかを、工具軸方向に応じて判定する。</summary>
    static bool IsRotationAboutToolAxisOnly( double a, double b, double c, List<Dependencys.INcDependency> ncDependencyList )
    {
        // The tool axis direction comes from the first parameter table, or 0 when there is none.
        // With 1, only B may be nonzero. With 2, only A may be nonzero. Any other value allows
        // only C. The comparisons are exact, so any tiny nonzero angle counts as a tilt.
        int toolAxisDirection = ncDependencyList.OfType<Dependencys.Heidenhain.HeidenhainParameterTable>().FirstOrDefault()?.ToolAxisDirection ?? 0;
        return toolAxisDirection switch {
            1 => a == 0.0 && c == 0.0,
            2 => b == 0.0 && c == 0.0,
            _ => a == 0.0 && b == 0.0,
        };
    }

    /// <summary>傾斜姿勢から回転軸の目標位置を求め、位置決め移動を置く。</summary>
    static void ApplyRotaryPositioning( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject json,
                                        List<Dependencys.INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress,
                                        mat4d_t rotation, string? sequence, string positioning, double? feedrate )
    {
        // The tool axis direction is kept as a fallback target if the full orientation cannot be
        // solved.
        var toolAxis = rotation.AxialNormal;
        var kinematics = ncDependencyList.OfType<IMachineKinematics>().FirstOrDefault();
        var axisConfig = ncDependencyList.OfType<Dependencys.IMachineAxisConfig>().FirstOrDefault();
        string[] rotaryAxes = axisConfig == null ? Array.Empty<string>() : RotaryAxisUtil.GetRotaryAxes( axisConfig );
        // Both a kinematics model and at least one rotary axis are needed. Without them only a
        // warning is issued, and the tilt section and rotation written earlier remain.
        if ( kinematics == null || rotaryAxes.Length == 0 ) {
            ncDiagnosticProgress?.ValidationWarningFmt( syntaxPieceNode.Value, StringTable.MissingKinematicsCode(),
                        FormattableStringFactory.Create( StringTable.MissingKinematicsFormat(), positioning, StringTable.KinematicsUnavailableText() ) );
            return;
        }

        // The solver first tries the full orientation without translation, then only the tool axis
        // direction, both within the rotary travel limits. The resulting abc is in radians.
        AbcTravel travel = Dependencys.StrokeLimitUtil.RotaryTravel( ncDependencyList );
        bool solved = kinematics.OrientationToMcAbc( rotation.NoTransMat, travel, out vec3d_t abc );
        if ( !solved )
            solved = kinematics.OrientationToMcAbc( toolAxis, travel, out abc );
        if ( !solved ) {
            ncDiagnosticProgress?.ValidationWarning( syntaxPieceNode.Value, StringTable.UnreachableOrientationCode(),
                        StringTable.UnreachableOrientationText() );
            return;
        }

        // The sign check only warns and never changes abc. rotaryAxes has at least one entry here
        // because of the guard above.
        CheckSequenceSign( syntaxPieceNode, ncDiagnosticProgress, sequence, rotaryAxes, abc );

        var abcDeg = new vec3d_t( MathUtil.ToDeg( abc.X ), MathUtil.ToDeg( abc.Y ), MathUtil.ToDeg( abc.Z ) );
        // Linear target axes missing on this line are filled from the previous machine position,
        // or zero if there is none.
        var previousMc = ProgramXyzUtil.FindPreviousMc( syntaxPieceNode ) ?? vec3d_t.Zero;

        // An existing target object on the line is reused, and a new one is attached only when it
        // had no parent. Linear values already present are not overwritten.
        var target = json[ StringTable.TargetPositionKey() ]?.AsObject() ?? new JsonObject( default( JsonNodeOptions? ) );
        if ( target.Parent == null )
            json[ StringTable.TargetPositionKey() ] = target;
        if ( target[ StringTable.CachedText152() ] == null ) target[ StringTable.CachedText152() ] = previousMc.X;
        if ( target[ StringTable.CachedText153() ] == null ) target[ StringTable.CachedText153() ] = previousMc.Y;
        if ( target[ StringTable.CachedText154() ] == null ) target[ StringTable.CachedText154() ] = previousMc.Z;

        // Each configured rotary axis name is mapped to the X, Y or Z component of the solution.
        // Names that match none become NaN and are skipped.
        foreach ( var axis in rotaryAxes ) {
            double value = axis == StringTable.CachedText155() ? abcDeg.X
                         : axis == StringTable.CachedText156() ? abcDeg.Y
                         : axis == StringTable.CachedText157() ? abcDeg.Z
                         : double.NaN;
            if ( !double.IsNaN( value ) )
                target[ axis ] = value;
        }

        // With a feedrate the move is a feed move, otherwise it is flagged as rapid. Any motion
        // entry already on the line is replaced.
        var motion = new JsonObject( default( JsonNodeOptions? ) )
        {
            [ StringTable.CachedText295() ] = StringTable.PositioningMotionText(),
            [ StringTable.ModeKey() ] = StringTable.CachedString880(),
        };
        if ( feedrate is { } fr )
            motion[ StringTable.FeedrateKey() ] = fr;
        else
            motion[ StringTable.RapidKey() ] = true;
        json[ StringTable.CachedText294() ] = motion;
    }

    /// <summary>SEQ 指定と第 1 回転軸の角度の符号が食い違う場合に警告する。</summary>
    static void CheckSequenceSign( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, NcDiagnosticProgress ncDiagnosticProgress,
                                   string? sequence, string[] rotaryAxes, vec3d_t abc )
    {
        // Only the positive and negative SEQ values are checked. A missing or other sequence value
        // skips the check.
        if ( sequence != StringTable.SequencePositiveText() && sequence != StringTable.SequenceNegativeText() )
            return;

        var firstAxis = rotaryAxes[ 0 ];
        double firstAngle = firstAxis == StringTable.CachedText155() ? abc.X
                          : firstAxis == StringTable.CachedText156() ? abc.Y
                          : abc.Z;
        bool isPositive = sequence == StringTable.SequencePositiveText();
        // The threshold is 1e-9 rad, so a zero angle never warns. For example, SEQ+ with a
        // first-axis angle of -0.3 rad warns and reports about -17.19 degrees.
        if ( !( isPositive ? firstAngle < -1e-09 : firstAngle > 1e-09 ) )
            return;

        ncDiagnosticProgress?.ValidationWarningFmt( syntaxPieceNode.Value, StringTable.SequenceSignMismatchCode(),
                    FormattableStringFactory.Create( StringTable.SequenceSignMismatchFormat(), sequence,
                        isPositive ? StringTable.PositiveSignText() : StringTable.NegativeSignText(),
                        firstAxis, MathUtil.ToDeg( firstAngle ) ) );
    }
}
