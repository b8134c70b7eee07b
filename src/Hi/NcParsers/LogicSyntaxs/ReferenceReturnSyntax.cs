/*
 * Turns a G28 reference-return block into a two-stage forced machine move. The axis words give an
 * intermediate point, and the same axes then go to the home positions from the IHomeMcConfig
 * dependency. Build reads the G28 entry under the parsing object and fills a bare G28 through
 * TryBuildBareG28 when the BareG28 setting allows it. It narrows A/B/C down to rotary axes with a
 * home position and writes both targets into a PosParts array under the parameters. Reg lets an
 * XML element named XName rebuild the syntax together with its BareG28 attribute.
 */
using System;
using Hi.Common.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs;

public class ReferenceReturnSyntax : ISituNcSyntax
{
    private const string BareG28AttributeName = "BareG28";

    private BareG28Behavior bareG28;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under the same name, so a second call
        // leaves the first one in place.
        factory.Generators.TryAdd(XName, static (e, _, _, _, _) => new ReferenceReturnSyntax(e));
    }

    public static string XName => $"{Nc.XmlNamespace}ReferenceReturn";

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var element = new XElement(XName);

        // The attribute is written only for a non-default setting, so All round-trips as an
        // element with no attribute.
        if ( this.BareG28 != default )
            element.SetAttributeValue(BareG28AttributeName, this.BareG28.ToString());
        return element;
    }

    public ReferenceReturnSyntax()
    {
    }

    public ReferenceReturnSyntax(XElement src)
    {
        // Parsing ignores case, so "alarm" matches Alarm. A missing or unrecognized value leaves
        // the default All.
        var barefStr = src.Attribute(BareG28AttributeName)?.Value;
        if ( barefStr != null && System.Enum.TryParse<BareG28Behavior>(barefStr, true, out var f) )
            this.BareG28 = f;
    }

    public BareG28Behavior BareG28
    {
        get => this.bareG28;
        set => this.bareG28 = value;
    }

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var parsing = json[Nc.Parsing]?.AsObject();
        var parsed = parsing?[IsoKeywords.G28] as JsonObject;
        // G28 may arrive either as an object of axis words or as a bare flag in an array. A flag
        // is swapped for an empty object so the bare-G28 path below handles it.
        if ( parsed == null )
        {
            if ( parsing is null || SoftNcUtil.HasFlagInArray(parsing, IsoKeywords.G28) == false )
                return;
            SoftNcUtil.RemoveFlagFromArray(parsing, IsoKeywords.G28);
            parsing[IsoKeywords.G28] = parsed = new();
        }

        // Without a home configuration nothing is done, and the G28 entry stays in the parsing
        // object.
        var homeMcConfig = ncDependencyList.OfType<IHomeMcConfig>().FirstOrDefault();
        if ( homeMcConfig is null )
            return;

        var xExist = parsed[Nc.X] is not null;
        var yExist = parsed[Nc.Y] is not null;
        var zExist = parsed[Nc.Z] is not null;
        var aExist = parsed[Nc.A] is not null;
        var bExist = parsed[Nc.B] is not null;
        var cExist = parsed[Nc.C] is not null;

        var anyXYZ = xExist || yExist || zExist;
        var anyABC = aExist || bExist || cExist;

        // With All, the default, a bare G28 is reported as an error and dropped. Other settings
        // first try to synthesize axis words, which fails only when no IMachineAxisConfig is
        // available.
        if ( anyXYZ == false && anyABC == false)
        {
            if (BareG28 == BareG28Behavior.All || !TryBuildBareG28(parsed, ncDependencyList, syntaxPieceNode))
            {
                ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, CodeEx.NoAxesSpecified,
                    $"{XName}: No axis specified in G28. If a bare G28 is used, use setting {BareG28AttributeName} \"{nameof(BareG28Behavior.FirstUnknownAxisHome)}\".");
                parsing!.Remove(IsoKeywords.G28);
                SoftNcUtil.PruneEmptyEntries(json);
                return;
            }
            // The flags are read again because TryBuildBareG28 wrote a word for every configured
            // axis into the parsed object.
            xExist = parsed[Nc.X] is not null;
            yExist = parsed[Nc.Y] is not null;
            zExist = parsed[Nc.Z] is not null;
            aExist = parsed[Nc.A] is not null;
            bExist = parsed[Nc.B] is not null;
            cExist = parsed[Nc.C] is not null;
            anyXYZ = xExist || yExist || zExist;
            anyABC = aExist || bExist || cExist;

            // An axis configuration without any of X, Y, Z, A, B or C leaves nothing to move.
            if (anyXYZ == false && anyABC == false)
            {
                parsing!.Remove(IsoKeywords.G28);
                SoftNcUtil.PruneEmptyEntries(json);
                return;
            }
        }

        // Only A/B/C words that are rotary in the axis config and have a home position move. Their
        // home values are also written into the block's own Mc object.
        HashSet<string> movingABCSet = anyABC
            ? AppendMovingABCSpecifiedToUse(json, ncDependencyList, homeMcConfig, syntaxPieceNode, ncDiagnosticProgress,
                aExist, bExist, cExist)
            : NewAxisSet();

        // The XYZ words resolve to the intermediate point of the first stage.
        vec3d_t? programXyz = anyXYZ
            ? ProgramXyzUtil.ResolveProgramXyz(parsed, syntaxPieceNode, syntaxPieceNode.Value, ncDiagnosticProgress)
            : null;

        bool anyPos = (anyXYZ) || movingABCSet.Count > 0;

        parsing!.Remove(IsoKeywords.G28);
        SoftNcUtil.PruneEmptyEntries(json);
        if ( anyPos == false )
            return;

        // Any existing machine entry is replaced by the two staged targets built below.
        json.Remove(Nc.Machine);
        var posJson = NewMachineTarget();
        if (programXyz.HasValue)
        {
            vec3d_t xyz = programXyz.GetValueOrDefault();
            SoftNcUtil.SetVec3d(posJson, Nc.Xyz, xyz);
        }
        else if ( anyXYZ )
        {
            // When XYZ words exist but do not resolve, the intermediate stage holds the previous
            // machine coordinate. If there is no previous coordinate, the block ends with G28
            // removed and no parameters.
            vec3d_t? lastProgramXyzOrNull = ProgramXyzUtil.FindPreviousMc(syntaxPieceNode);
            if ( lastProgramXyzOrNull.HasValue == false )
                return;

            vec3d_t lastProgramXyz = lastProgramXyzOrNull.GetValueOrDefault();
            SoftNcUtil.SetVec3d(posJson, Nc.Mc, lastProgramXyz);
        }

        if (movingABCSet.Count > 0)
            AssignParsedAbc(posJson, parsed, movingABCSet, syntaxPieceNode.Value, ncDiagnosticProgress);

        // The second stage is the home target. For example, G28 Z0 after a previous machine
        // coordinate (10, 20, 30) with a Z home of 500 yields (10, 20, 500). A named axis without
        // a configured home gets 0.
        var posPartsJson = NewMachineTarget();

        vec3d_t? posPartsXyz = null;

        if (anyXYZ)
        {
            vec3d_t? lastProgramXyzOrNull = ProgramXyzUtil.FindPreviousMc(syntaxPieceNode);
            // Unnamed axes keep the previous machine coordinate, or zero when none exists.
            vec3d_t z = lastProgramXyzOrNull.HasValue ? lastProgramXyzOrNull.GetValueOrDefault() : vec3d_t.Zero;
            vec3d_t xyz = new(
                xExist ? homeMcConfig.GetHomePosition(Nc.X).GetValueOrDefault() : z.X,
                yExist ? homeMcConfig.GetHomePosition(Nc.Y).GetValueOrDefault() : z.Y,
                zExist ? homeMcConfig.GetHomePosition(Nc.Z).GetValueOrDefault() : z.Z);
            SoftNcUtil.SetVec3d(posPartsJson, Nc.Mc, xyz);
            posPartsXyz = xyz;
        }

        if (movingABCSet.Count > 0)
            AssignHomeAbc(posPartsJson, homeMcConfig, movingABCSet);

        // PosParts keeps the order intermediate then home, so the home target is the last entry.
        JsonObject parametersJson = new()
        {
            [Nc.NCSyntaxName] = "ReferenceReturn",
            [Nc.PosParts] = new JsonArray { posJson, posPartsJson }
        };

        json[Nc.Parameters] = parametersJson;

        if (posPartsXyz.HasValue)
        {
            vec3d_t xyz = posPartsXyz.GetValueOrDefault();
            // The home XYZ is mapped back through the inverse of the block's composed transform
            // and stored as the block's own Xyz.
            vec3d_t xyzMm = xyz * TransformationUtil.GetComposedTransform(json).GetInverse();
            SoftNcUtil.SetVec3d(json, Nc.Xyz, xyzMm);
        }
    }

    private static HashSet<string> NewAxisSet() => new (StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the A/B/C axes that actually move. A missing axis config reports an error and yields
    /// an empty set. Words for axes the config does not list as rotary are reported, and rotary
    /// words without a home position are left out without a message.
    /// </summary>
    private static HashSet<string> AppendMovingABCSpecifiedToUse(JsonObject json, List<INcDependency> ncDependencyList, IHomeMcConfig homeConfig, 
        LazyLinkedListNode<SyntaxPiece> node, NcDiagnosticProgress? ncDiagnosticProgress, bool aExist, bool bExist, bool cExist)
    {
        IMachineAxisConfig? axisConfig = ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
        if (axisConfig is null)
        {
            ncDiagnosticProgress?.ValidationErrorFmt(node.Value, CodeEx.ReferenceReturnAbcRequiresRotaryAxisConfiguration,
                $"A/B/C is specified but no {nameof(IMachineAxisConfig)} is provided to determine the rotary axes.");
            return NewAxisSet();
        }

        var rotaryAxes = new HashSet<string>(RotaryAxisUtil.GetRotaryAxes(axisConfig), StringComparer.OrdinalIgnoreCase);

        List<string> axesMissing = new();

        if (aExist && !rotaryAxes.Contains(Nc.A))
            axesMissing.Add(Nc.A);
        if (bExist && !rotaryAxes.Contains(Nc.B))
            axesMissing.Add(Nc.B);
        if (cExist && !rotaryAxes.Contains(Nc.C))
            axesMissing.Add(Nc.C);

        if (axesMissing.Count > 0)
        {
            ncDiagnosticProgress?.ValidationErrorFmt(node.Value, CodeEx.ReferenceReturnAbcSpecifiedButNotInAxisConfiguration,
                $"Axes specified but not rotary in {nameof(IMachineAxisConfig)}: \"{string.Join(",", axesMissing)}\".");
        }

        HashSet<string> movingABCSet = new(StringComparer.OrdinalIgnoreCase);
        if (aExist && rotaryAxes.Contains(Nc.A))
        {
            if (homeConfig.GetHomePosition(Nc.A) != null)
                movingABCSet.Add(Nc.A);
        }
        if (bExist && rotaryAxes.Contains(Nc.B))
        {
            if (homeConfig.GetHomePosition(Nc.B) != null)
                movingABCSet.Add(Nc.B);
        }
        if (cExist && rotaryAxes.Contains(Nc.C))
        {
            if (homeConfig.GetHomePosition(Nc.C) != null)
                movingABCSet.Add(Nc.C);
        }

        if (movingABCSet.Count == 0)
            return NewAxisSet();

        JsonObject mc = GetOrCreateMc(json);
        foreach (string axis in movingABCSet)
            mc[axis] = homeConfig.GetHomePosition(axis)!.Value;

        return movingABCSet;
    }

    /// <summary>
    /// Writes the programmed A/B/C values into the intermediate target. A word that fails to parse
    /// is skipped, leaving that axis out of the Mc object.
    /// </summary>
    private static void AssignParsedAbc(JsonObject posJson, JsonObject parsed, HashSet<string> movingABCSet, ISentenceCarrier sentenceCarrier, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        JsonObject mc = GetOrCreateMc(posJson);
        foreach (string axis in movingABCSet)
        {
            double? value = SoftNcUtil.GetParsedDouble(parsed, axis, sentenceCarrier, ncDiagnosticProgress);
            if (value.HasValue)
                mc[axis] = value.Value;
        }
    }

    /// <summary>
    /// Writes home A/B/C into the home target. The set only holds axes that had a home value when
    /// AppendMovingABCSpecifiedToUse built it.
    /// </summary>
    private static void AssignHomeAbc(JsonObject posJson, IHomeMcConfig homeConfig, HashSet<string> movingABCSet)
    {
        JsonObject mc = GetOrCreateMc(posJson);
        foreach (string axis in movingABCSet)
        {
            double? home = homeConfig.GetHomePosition(axis);
            if (home.HasValue)
                mc[axis] = home.GetValueOrDefault();
        }
    }

    /// <summary>
    /// Returns the Mc object under the given json, creating and attaching it when absent, so
    /// repeated calls share one object.
    /// </summary>
    private static JsonObject GetOrCreateMc(JsonObject json)
    {
        JsonObject? mc = json[Nc.Mc]?.AsObject();
        if (mc == null)
        {
            mc = new JsonObject();
            json[Nc.Mc] = mc;
        }
        return mc;
    }

    /// <summary>
    /// Fills the parsed object with a word for every configured axis, taken from the last known
    /// position. Returns false only when no axis config exists.
    /// </summary>
    private static bool TryBuildBareG28(JsonObject parsed, List<INcDependency> ncDependencyList, LazyLinkedListNode<SyntaxPiece> node)
    {
        var axisConfig = ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
        if (axisConfig is null)
            return false;

        // Linear axes read the last program XYZ. Rotary axes read the previous machine pose found
        // through the axis config.
        vec3d_t lastProgramXyz = ProgramXyzUtil.GetLastProgramXyz(node);
        var lastProgramXyzabcOrNull = ProgramXyzUtil.FindPreviousMcXyzabc(node, axisConfig);

        foreach (string axis in axisConfig.AxisNames)
        {
            double axisMotion;
            if (axisConfig.IsRotaryAxis(axis))
            {
                double axisFromProgramXyz;
                switch(axis)
                {
                case var _ when axis == Nc.A:
                    axisFromProgramXyz = lastProgramXyzabcOrNull?.Normal.X ?? double.NaN;
                    break;
                case var _ when axis == Nc.B:
                    axisFromProgramXyz = lastProgramXyzabcOrNull?.Normal.Y ?? double.NaN;
                    break;
                case var _ when axis == Nc.C:
                    axisFromProgramXyz = lastProgramXyzabcOrNull?.Normal.Z ?? double.NaN;
                    break;
                default:
                    axisFromProgramXyz = double.NaN;
                    break;
                }
                // A, B and C come from the pose normal's X, Y and Z in radians and are converted
                // to degrees. With no previous pose, or any other rotary name, the value is 0.
                axisMotion = double.IsNaN(axisFromProgramXyz) ? 0 : MathUtil.ToDeg(axisFromProgramXyz);
                parsed[axis] = axisMotion;
            }
            else
            {
                double xyz;
                switch(axis)
                {
                case var _ when axis == Nc.X:
                    xyz = lastProgramXyz.X;
                    break;
                case var _ when axis == Nc.Y:
                    xyz = lastProgramXyz.Y;
                    break;
                case var _ when axis == Nc.Z:
                    xyz = lastProgramXyz.Z;
                    break;
                default:
                    // A linear axis other than X, Y or Z gets 0.
                    xyz = 0;
                    break;
                }
                axisMotion = xyz;
                parsed[axis] = axisMotion;
            }
        }
        return true;
    }

    /// <summary>
    /// Each stage is a forced machine target. SpindleDirectionFallbackSyntax does not count forced
    /// targets as motion.
    /// </summary>
    static JsonObject NewMachineTarget()
        => new()
        {
            [Nc.Machine] = new JsonObject
            {
                [Nc.Status] = Ncs.StatusValue.Target,
                [Nc.Forced] = true
            }
        };
}
