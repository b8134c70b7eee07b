using System.Text.Json.Nodes;
using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>The resolved values of one canned-cycle hole, read as the boring cycles read theirs.</summary>
    internal readonly record struct CannedCycleHole(
        string Address, JsonObject CycleObject, double X, double Y, double Z, double R, double Q,
        double Feed, double Dwell_s, double InitialZ, double ReturnZ);

    internal static class CannedCycleUtil
    {
        /// <summary>
        /// Reads the first of <paramref name="codes"/> that the canned-cycle resolution left on the piece:
        /// X, Y, Z (Z1), R (Z2), Q, the feed and dwell, the initial level (the Z before the cycle) and the
        /// return level (R for G99, initial for G98). Reports a warning and returns false when X, Y, Z or R
        /// cannot be resolved.
        /// </summary>
        internal static bool TryRead(LazyLinkedListNode<SyntaxPiece> node, string[] codes, string syntaxName, NcDiagnosticProgress diag, out CannedCycleHole hole)
        {
            hole = default;
            JsonObject json = node.Value.JsonObject;
            if (json[Keyword_Json.CannedCycle] is not JsonObject cycleObject) return false;
            if (CycleFeedProcessor.FindFirstCycleBlock(cycleObject, codes) is not (string address, JsonObject args)) return false;
            SyntaxPiece carrier = node.Value;
            double x = SoftNcUtil.GetParsedDouble(args, Keyword_Json.X, carrier, diag) ?? double.NaN;
            double y = SoftNcUtil.GetParsedDouble(args, Keyword_Json.Y, carrier, diag) ?? double.NaN;
            double z = SoftNcUtil.GetParsedDouble(args, Keyword_Json.Z1, carrier, diag) ?? double.NaN;
            double r = SoftNcUtil.GetParsedDouble(args, Keyword_Json.Z2, carrier, diag) ?? double.NaN;
            double q = SoftNcUtil.GetParsedDouble(args, Keyword_Json.Q, carrier, diag) ?? double.NaN;
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) || double.IsNaN(r))
            {
                diag?.ValidationWarningFmt(carrier, syntaxName, $"Address '{address}': X/Y/Z/R=[{x}, {y}, {z}, {r}] cannot be resolved.");
                return false;
            }
            if (z >= r)
                diag?.ValidationWarningFmt(carrier, syntaxName, $"Address '{address}': Z=[{z}] is expected to be below R=[{r}].");
            double dwell = CycleFeedProcessor.GetDwellSeconds(args, carrier, diag);
            double feed = CycleFeedProcessor.ApplyDwellDelay(args, json, carrier, diag);
            if (feed <= 0)
                diag?.ValidationWarningFmt(carrier, syntaxName, $"Address '{address}': the feed [{feed}] is expected to be positive.");
            double initialZ = ProgramXyzUtil.GetLastProgramXyz(node).Z;
            double returnZ = CycleFeedProcessor.GetCycleModeOrDefault(json) == StringTable.CachedText514() ? r : initialZ;
            hole = new CannedCycleHole(address, cycleObject, x, y, z, r, q, feed, dwell, initialZ, returnZ);
            return true;
        }
    }
}
