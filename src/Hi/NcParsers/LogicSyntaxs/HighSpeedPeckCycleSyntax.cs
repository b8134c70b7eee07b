/*
 * Expands a high-speed peck drilling cycle block into a planned motion sentence. Build finds the
 * first cycle block keyed by G in the sentence's program object and reads X, Y, Z, R and Q from
 * it, warning or failing on bad values. It then plans a move from the last program position down
 * to R, a series of feed pecks each followed by a back-off point, and a final park at R or the
 * initial Z depending on the cycle mode. The cycle flags are cleared before the plan is written
 * back. An ICannedCycleConfig dependency must be present.
 */
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// High-speed peck drilling cycle.
/// Pecks by Q from R down to Z, backing off by the configured
/// peck retraction distance after each peck.
/// 
/// Args: X, Y, Z (bottom), R (retract/wait), Q (peck depth)
/// </summary>
public class HighSpeedPeckCycleSyntax : ISituNcSyntax
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        // TryAdd leaves any generator already registered under XName in place, so a second call to
        // Reg has no further effect.
        factory.Generators.TryAdd(XName, static (e, sp, ext, _, _) => new HighSpeedPeckCycleSyntax(e));
    }

    public static string XName
    {
        get { return "HighSpeedPeckCycleSyntax"; }
    }

    /// <summary>
    /// The syntax carries no settings, so its XML source is only an empty element named XName.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public HighSpeedPeckCycleSyntax()
    { }

    public HighSpeedPeckCycleSyntax(XElement src)
    { }

    public string Name => XName;

    /// <summary>
    /// Only the G address is passed as the dependency key when searching the program object for a
    /// cycle block.
    /// </summary>
    private static readonly string[] LocalCycleDependencyArgs =
    [
        NcAddressKeywords.G,
    ];

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject sentenceObj = syntaxPieceNode.Value.JsonObject;
        JsonObject? programObj = sentenceObj[NcCommonKeywords.Program]?.AsObject();
        // A sentence without a program object or without a cycle block is left untouched and
        // produces no diagnostics.
        if (programObj == null)
        {
            return;
        }

        (string, JsonObject)? cycleBlock = CycleFeedProcessor.FindFirstCycleBlock(programObj, LocalCycleDependencyArgs);
        if (cycleBlock == null)
        {
            return;
        }

        (string cycleKey, JsonObject args) = cycleBlock.Value;

        SyntaxPiece sp = syntaxPieceNode.Value;
        // Throws rather than falling back to a default, because the between-peck retraction
        // distance comes from this config.
        ICannedCycleConfig config = ncDependencyList.OfType<ICannedCycleConfig>().FirstOrDefault()
            ?? throw new InvalidOperationException("ICannedCycleConfig dependency is required.");

        // Missing addresses become NaN so that one check below can report them together; Z is held
        // in rec and is the hole bottom.
        double x = SoftNcUtil.GetParsedDouble(args, NcAddressKeywords.X, sp, ncDiagnosticProgress) ?? double.NaN;
        double y = SoftNcUtil.GetParsedDouble(args, NcAddressKeywords.Y, sp, ncDiagnosticProgress) ?? double.NaN;
        double rec = SoftNcUtil.GetParsedDouble(args, NcAddressKeywords.Z, sp, ncDiagnosticProgress) ?? double.NaN;
        double rr = SoftNcUtil.GetParsedDouble(args, NcAddressKeywords.R, sp, ncDiagnosticProgress) ?? double.NaN;
        double qMm = SoftNcUtil.GetParsedDouble(args, NcAddressKeywords.Q, sp, ncDiagnosticProgress) ?? double.NaN;

        if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(rec) || double.IsNaN(rr))
        {
            ncDiagnosticProgress.ValidationWarningFmt(sp, NcProgress.Configuration,
                $"Local cycle {cycleKey} X/Y/Z/R incomplete: X={x}, Y={y}, Z={rec}, R={rr}");
            return;
        }

        // Q is the divisor of the peck count in AppendPecks, so a missing, zero or negative Q is
        // reported as an error and nothing is planned.
        if (double.IsNaN(qMm) || qMm <= 0d)
        {
            ncDiagnosticProgress.ValidationErrorFmt(sp, NcProgress.Configuration,
                $"Local cycle {cycleKey} Q(\u6c82\u98df\u4e0b\u964d\u91cf) missing or zero: Q={qMm}");
            return;
        }

        // This only warns and planning continues; with Z at or above R, AppendPecks may then emit
        // no pecks or only a final feed to Z.
        if (rec >= rr)
        {
            ncDiagnosticProgress.ValidationWarningFmt(sp, NcProgress.Configuration,
                $"Local cycle {cycleKey} Z is not below R: Z={rec}, R={rr}");
        }

        double feedMmPerMin = CycleFeedProcessor.ApplyDwellDelay(args, sentenceObj, sp, ncDiagnosticProgress);
        // A non-positive feed only warns, and the feed nodes are still built with that value.
        if (feedMmPerMin <= 0d)
        {
            ncDiagnosticProgress.ValidationWarningFmt(sp, NcProgress.Configuration,
                $"Local cycle {cycleKey} F(\u9032\u7d66\u901f\u5ea6) missing or zero: F={feedMmPerMin}");
        }

        // The last programmed position gives the start Z, which is both the first plan point and
        // the park height unless the cycle mode is R.
        vec3d_t start = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
        double initialZ = start.Z;
        double parkingZ = CycleFeedProcessor.GetCycleModeOrDefault(sentenceObj) == NcCycleKeywords.R ? rr : initialZ;

        // Between-peck retract distance
        double intermediateRetraction = config.PeckRetractionDistance_mm;

        var plan = new JsonArray
        {
            MotionJsonBuilder.BuildPointNode(x, y, initialZ),
            MotionJsonBuilder.BuildPointNode(x, y, rr),
        };

        AppendPecks(plan, x, y, rr, rec, qMm, feedMmPerMin, intermediateRetraction);

        // The park point is also passed to WriteMotionSentence as the position the sentence ends
        // at.
        plan.Add(MotionJsonBuilder.BuildPointNode(x, y, parkingZ));

        CycleFeedProcessor.ClearCycleFlags(programObj, sentenceObj, cycleKey);
        MotionJsonBuilder.WriteMotionSentence(sentenceObj, cycleKey, plan, new vec3d_t(x, y, parkingZ));
    }

    /// <summary>
    /// Steps down from R in whole Q steps, each feed followed by a point raised by retraction, then
    /// adds one final feed to Z for any shorter leftover. Example: R=2, Z=-10, Q=5 gives depth 12
    /// and two pecks, to -3 and -8. The leftover of 2 then gives a feed to -10, and each of the
    /// three feeds is followed by a back-off point.
    /// </summary>
    private static void AppendPecks(JsonArray plan, double x, double y, double rr, double rec, double qMm, double feedMmPerMin, double retraction)
    {
        double depth = rr - rec;
        int peckCount = (int)Math.Floor(depth / qMm);
        // The 1e-7 tolerance stops a leftover that is only floating-point residue from producing
        // an extra feed to Z.
        bool hasRemainder = depth - peckCount * qMm > 1e-7;

        for (int n = 1; n <= peckCount; n++)
        {
            double z = rr - qMm * n;
            plan.Add(MotionJsonBuilder.BuildFeedNode(x, y, z, feedMmPerMin));
            plan.Add(MotionJsonBuilder.BuildPointNode(x, y, z + retraction));
        }

        if (hasRemainder)
        {
            plan.Add(MotionJsonBuilder.BuildFeedNode(x, y, rec, feedMmPerMin));
            plan.Add(MotionJsonBuilder.BuildPointNode(x, y, rec + retraction));
        }
    }
}
