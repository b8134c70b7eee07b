/*
 * Resolves canned-cycle parameters on each parsed piece and keeps the modal cycle state up to
 * date. `Build` follows the first matching path. Without a cycle object, it can only reinitialise
 * state on a reset edge. With a pending P90 aggregate, it just prunes empty entries. Without an
 * active cycle block, it settles G98/G99 flags and the cycle state. With an active block, it
 * resolves X/Y/Z1/Z2 against the last program position and writes them back, so the
 * motion-building syntaxes read resolved values. The one setting, `Group01CancelsCycle`, is passed
 * into `ProcessCycleFeed` and survives an XML round trip.
 */
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Mathematics;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Resolves canned cycle parameters during syntax building.
    /// Finds the active cycle block, resolves its X/Y/Z positions against the last program position,
    /// and stores the cycle state with the parsed cycle values on the piece.
    /// </summary>
    public class CannedCycleResolveSyntax : ISituNcSyntax
    {
        /// <summary>
        /// Defaults to false. It is written to XML only when true, so a missing attribute reads
        /// back as false.
        /// </summary>
        private bool _group01CancelsCycle = false;

        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            _ = factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, res, args) => new CannedCycleResolveSyntax(src));
        }
        public static string XName => Synonyms.CannedCycleResolveSyntax;

        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement
            (
                XName,
                Group01CancelsCycle ? new XAttribute(Keyword_Xml.Group01CancelsCycle, true) : null
            );
        }

        public CannedCycleResolveSyntax()
        {
        }

        public CannedCycleResolveSyntax(XElement src)
        {
            // `TryParse` leaves b false when the attribute is absent or not a boolean, so such
            // input means false.
            _ = bool.TryParse(src.Attribute(Keyword_Xml.Group01CancelsCycle)?.Value, out bool b);
            Group01CancelsCycle = b;
        }

        /// <summary>
        /// Each access returns a fresh instance with the setting false.
        /// </summary>
        public static CannedCycleResolveSyntax Default => new();

        public bool Group01CancelsCycle { get => _group01CancelsCycle; set => _group01CancelsCycle = value; }

        public string Name => XName;

        /// <summary>
        /// These keys are copied into the stored cycle state when they parse to a number;
        /// unparsable or absent keys are skipped.
        /// </summary>
        private static readonly string[] s_varJNames =
        [
            Keyword_Json.X,
            Keyword_Json.Y,
            Keyword_Json.Z1,
            Keyword_Json.Z2,
            Keyword_Json.Auxiliary.ShiftX,
            Keyword_Json.Auxiliary.ShiftZ,
            Keyword_Json.Auxiliary.TapPitch,
            Keyword_Json.Auxiliary.BoreDiameter,
            Keyword_Json.Q
        ];

        public void Build
        (
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress
        )
        {
            JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;

            // When there is no cycle object but a UserRead macro-call object exists, an object
            // from `GetOrCreateNestedObject` is used instead.
            JsonObject? selfJObj2BeCancelled = jsonObject[Keyword_Json.CannedCycle]?.AsObject();
            if (selfJObj2BeCancelled is null
                && jsonObject[Keyword_Json.MacroCallModal.UserRead] is JsonObject)
            {
                selfJObj2BeCancelled = SoftNcUtil.GetOrCreateNestedObject(jsonObject);
            }

            if (selfJObj2BeCancelled is null)
            {
                // With no cycle data, the cycle state is reinitialised with a null type only on a
                // reset edge with a cycle and when no P90 aggregate is pending.
                if (!CcJsonObjectShouldBeP90(jsonObject)
                    && CycleFeedProcessor.IsResetEdgeWithCycle(syntaxPieceNode))
                {
                    CycleFeedProcessor.InitCycleState(jsonObject, null);
                }

                return;
            }
            // A pending P90 aggregate stops resolution; the piece is only pruned of empty entries.
            if (CcJsonObjectShouldBeP90(jsonObject))
            {
                SoftNcUtil.PruneEmptyEntries(jsonObject);
                return;
            }

            // A null result means there is no cycle block to resolve. `bore74Resumed` still
            // reports a resumed state used by the branches below.
            var tuple = CycleFeedProcessor.ProcessCycleFeed
            (
                selfJObj2BeCancelled,
                syntaxPieceNode,
                IsoKeywords.CannedCycleCodes,
                ncDependencyList,
                ncDiagnosticProgress,
                Group01CancelsCycle,
                out bool bore74Resumed
            );
            if (tuple is null)
            {
                // A G98/G99 flag read on this piece is removed from its array so it is not left
                // behind. The branches below are tried in order and the first match wins.
                string? readType = CycleFeedProcessor.FindCycleFlag(selfJObj2BeCancelled);
                if (readType is not null)
                {
                    SoftNcUtil.RemoveFlagFromArray(selfJObj2BeCancelled, Keywords_G.G98);
                    SoftNcUtil.RemoveFlagFromArray(selfJObj2BeCancelled, Keywords_G.G99);
                }
                if (SoftNcUtil.HasFlagInArray(selfJObj2BeCancelled, Keywords_G.G8LmNothing))
                {
                    SoftNcUtil.RemoveFlagFromArray(selfJObj2BeCancelled, Keywords_G.G8LmNothing);
                    // A G8LmNothing flag reinitialises the state. It uses the read flag, or else
                    // the marker found from the node.
                    CycleFeedProcessor.InitCycleState(jsonObject, readType ?? CycleFeedProcessor.GetCycleMarker(syntaxPieceNode));
                }
                else if (CycleFeedProcessor.IsResetEdgeWithCycle(syntaxPieceNode))
                {
                    CycleFeedProcessor.InitCycleState(jsonObject, readType);
                }
                else if (bore74Resumed && CycleFeedProcessor.IsPreviousCycleActive(syntaxPieceNode))
                {
                    // Resumption reinitialises only when the previous piece's cycle is still
                    // active.
                    CycleFeedProcessor.InitCycleState(jsonObject, readType ?? CycleFeedProcessor.GetCycleMarker(syntaxPieceNode));
                }
                else if (readType is not null)
                {
                    // Otherwise a read G98/G99 flag is only recorded as the cycle flag.
                    CycleFeedProcessor.SetCycleFlag(jsonObject, readType);
                }
                // Every no-block path ends with pruning.
                SoftNcUtil.PruneEmptyEntries(jsonObject);
                return;
            }

            (string address, JsonObject ccJsonObject, HashSet<string> givenKeys) = tuple.Value;
            SyntaxPiece carrier = syntaxPieceNode.Value;

            // X and Y stay nullable so `ResolveCyclePosition` can tell omitted values from given
            // ones. Z1 and Z2 are required.
            double? x = SoftNcUtil.GetParsedDouble(ccJsonObject, Keyword_Json.X, carrier, ncDiagnosticProgress);
            double? y = SoftNcUtil.GetParsedDouble(ccJsonObject, Keyword_Json.Y, carrier, ncDiagnosticProgress);
            double z1 = SoftNcUtil.GetParsedDouble(ccJsonObject, Keyword_Json.Z1, carrier, ncDiagnosticProgress) ?? double.NaN;
            double z2 = SoftNcUtil.GetParsedDouble(ccJsonObject, Keyword_Json.Z2, carrier, ncDiagnosticProgress) ?? double.NaN;
            // Without both Z levels nothing is resolved or stored, and this return skips pruning.
            // Only a reset edge reinitialises the state.
            if (double.IsNaN(z1) || double.IsNaN(z2))
            {
                if (CycleFeedProcessor.IsResetEdgeWithCycle(syntaxPieceNode))
                {
                    CycleFeedProcessor.InitCycleState(jsonObject, CycleFeedProcessor.FindCycleFlag(selfJObj2BeCancelled));
                }
                return;
            }

            // The block's values are resolved against the last program position and the keys
            // actually given. They are then written back over the same entries.
            vec3d_t xyzOld = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
            (double xResolved, double yResolved, double z1Resolved, double z2Resolved) =
                CycleFeedProcessor.ResolveCyclePosition(jsonObject, xyzOld, x, y, z1, z2, givenKeys);

            ccJsonObject[Keyword_Json.X] = xResolved;
            ccJsonObject[Keyword_Json.Y] = yResolved;
            ccJsonObject[Keyword_Json.Z1] = z1Resolved;
            ccJsonObject[Keyword_Json.Z2] = z2Resolved;

            // The cycle state records the address, the mode name and only the values that parse to
            // numbers.
            string modeName = CycleFeedProcessor.GetCycleModeName(selfJObj2BeCancelled, syntaxPieceNode);
            CycleFeedProcessor.SetCycleState(jsonObject, address, modeName, ParseCycleVars(ccJsonObject, carrier, ncDiagnosticProgress));
            // An explicitly given ShiftZ marks the block as touched.
            if (givenKeys.Contains(Keyword_Json.Auxiliary.ShiftZ))
            {
                CycleFeedProcessor.MarkCycleTouched(ccJsonObject);
            }
        }

        /// <summary>
        /// Determines if the aggregated cycle entry is flagged and not yet marked as cancelled.
        /// </summary>
        private static bool CcJsonObjectShouldBeP90(JsonObject jsonObject)
        {
            // True only when all three hold: the aggregate exists, ShouldBeP90 is set, and
            // Cancelled is absent.
            return jsonObject[Keyword_Json.Z08.Aggregator89]?.AsObject() is JsonObject ccJsonObject
                && ccJsonObject[Keyword_Json.Z08.ShouldBeP90] is not null
                && ccJsonObject[Keyword_Json.Z08.Cancelled] is null;
        }

        /// <summary>
        /// Returns a new object, so the source block is not modified. Keys whose value does not
        /// parse are omitted rather than stored as null.
        /// </summary>
        private static JsonObject ParseCycleVars(JsonObject varJsonObject, ISentenceCarrier carrier, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject result = new();
            foreach (string key in s_varJNames)
            {
                double? value = SoftNcUtil.GetParsedDouble(varJsonObject, key, carrier, ncDiagnosticProgress);
                if (value.HasValue)
                {
                    result[key] = value.Value;
                }
            }
            return result;
        }
    }
}
