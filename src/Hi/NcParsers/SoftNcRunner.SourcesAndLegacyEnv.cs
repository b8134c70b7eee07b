/*
 * Turns parsed NC syntax into sourced act entries, trims source lists back to the last processed
 * piece, and copies settings from a legacy environment XML element into a list of NC dependency
 * objects. Each legacy reader takes the first dependency of the interface type it needs and skips
 * that section when none is present. Every XML element is looked up under a primary name first and
 * then under one or more fallback names. Missing or empty values fall back to defaults or leave
 * the existing setting as it is, so these readers can run on partial XML.
 */
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio;

using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using App.Localization;

namespace Hi.NcParsers
{
    public partial class SoftNcRunner : INcRunner, IMakeXmlSource
    {
        #region IO

        /// <summary>
        /// Passes the runner's NcSemanticList and a null final argument to BuildSourcedEntries, so
        /// the caller only supplies the start node, progress, dependencies and token.
        /// </summary>
        public IEnumerable<SourcedActEntry> GetSourcedActEntrysFromNode( 
            LazyLinkedListNode<SyntaxPiece> startNode,
            NcDiagnosticProgress ncDiagnosticProgress,
            List<INcDependency> ncDependencyList,
            CancellationToken cancellationToken)
            => BuildSourcedEntries(NcSemanticList, startNode, ncDiagnosticProgress, ncDependencyList, cancellationToken, null);

        /// <summary>
        /// Stops every unfinished lazy list, then cuts each list back to the piece the tracker last
        /// reached, so nothing past that point stays in the source. startNodes must line up index
        /// by index with taskList.
        /// </summary>
        private static void TruncateSourcesAfterMark(
            List<LazyLinkedList<SyntaxPiece>> taskList,
            List<LazyLinkedListNode<SyntaxPiece>> startNodes,
            ActLineTracker actLineTracker)
        {
            // Does nothing when there is nothing pending: either the tracker is complete or has no
            // current node, and every task is already exhausted.
            if (!(actLineTracker.CurrentNode is not null && !actLineTracker.IsComplete
                || taskList.Any(task => !task.IsExhausted)))
                return;

            // Only the first failure is kept. The loop goes on so that every other task is still
            // stopped.
            ExceptionDispatchInfo edi = default;
            foreach (var task in taskList)
            {
                try
                {
                    if (task.IsExhausted) continue;
                    // Swapping in an empty source and then reading ExhaustedLast makes the list
                    // finish at once instead of pulling more input.
                    task.ReplaceSource([]);
                    _ = task.ExhaustedLast;
                }
                catch (Exception ex)
                {
                    edi ??= ExceptionDispatchInfo.Capture(ex);
                }
            }

            // When the tracker has no current node, the last node of the final task is used as the
            // end marker instead.
            LazyLinkedListNode<SyntaxPiece> lastCalculatedNode = actLineTracker.CurrentNode
                ?? taskList[^1].Last;

            if (lastCalculatedNode?.Value is SyntaxPiece endSyntaxPiece)
            {
                // For each task, walks backward from its last node. The walk stops at the first
                // node whose value is the end piece, or at that task's start node.
                for (var taskIndex = 0; taskIndex < taskList.Count; taskIndex++)
                {
                    var targetNode = taskList[taskIndex].Last;
                    for (;
                        targetNode is not null
                        && targetNode != startNodes[taskIndex]
                        && targetNode.Value != endSyntaxPiece;
                        targetNode = targetNode.Previous) ;
                    // Truncates only after a real match that is not already the tail. If the walk
                    // stopped at the start node without a match, or ran off the front, the list is
                    // left whole.
                    if (targetNode is not null
                        && targetNode.Value == endSyntaxPiece
                        && targetNode != taskList[taskIndex].Last)
                    {
                        taskList[taskIndex].TruncateAfter(targetNode);
                    }
                }
            }

            // Rethrows the first captured exception with its original stack trace, but only after
            // truncation has run.
            edi?.Throw();
        }

        /// <summary>
        /// False when any link in the chain is null or the file index is negative. A negative file
        /// index marks a piece that has no file position.
        /// </summary>
        internal static bool HasValidSourceIndex(SyntaxPiece syntaxPiece)
            => syntaxPiece?.Sentence?.CharIndexSegment?.Begin is { } beginIndex
                && beginIndex.FileIndex >= 0;

        /// <summary>
        /// Only pieces without a valid source index qualify. Their JSON must hold a nested object
        /// whose id string equals one fixed constant; a missing key or a non-object value gives
        /// false.
        /// </summary>
        internal static bool IsJsonTaggedPiece(SyntaxPiece syntaxPiece)
            => !HasValidSourceIndex(syntaxPiece)
                && syntaxPiece?.JsonObject?[StringTable.CachedText204()]
                    is System.Text.Json.Nodes.JsonObject typeJsonObject
                && typeJsonObject[StringTable.JsonIdKey()]?.GetValue<string>()
                    == StringTable.CachedString831();

        #endregion

        #region FromLegacyNcEnvXml

        /// <summary>
        /// Builds a brand preset from the brand element's text, or from a default text when the
        /// element is absent. If no preset is produced for that brand, FanucNcRunner is returned.
        /// </summary>
        public static SoftNcRunner FromLegacyNcEnvXml(XElement ncEnvXml)
            => ControllerPresetWriter.CreateBrandPreset(
                   ncEnvXml.Element(StringTable.ControllerBrandElement())?.Value ?? StringTable.CachedText267()) ?? FanucNcRunner;

        /// <summary>
        /// Applies home position, tooling pose and time, rapid rates and stroke limits. Setters
        /// overwrite whatever the dependencies held before.
        /// </summary>
        public static void PopulateLegacyMachineConfig(XElement ncEnvXml, List<INcDependency> targetDeps)
        {
            if (ncEnvXml is null || targetDeps is null) return;

            // The home position defaults to the zero vector when neither element exists or both
            // are empty, so all three home coordinates are always written.
            var homeMc = ParseOptionalVector(ncEnvXml.Element(StringTable.HomeMcElement()))
                ?? ParseOptionalVector(ncEnvXml.Element(StringTable.LegacyHomeMcElement()))
                ?? vec3d_t.Zero;
            var homeMcConfig = targetDeps.OfType<IHomeMcConfig>().FirstOrDefault();
            if (homeMcConfig is not null)
            {
                homeMcConfig.SetHomePosition(StringTable.CachedText152(), homeMc.X);
                homeMcConfig.SetHomePosition(StringTable.CachedText153(), homeMc.Y);
                homeMcConfig.SetHomePosition(StringTable.CachedText154(), homeMc.Z);
            }

            var toolingMcConfig = targetDeps.OfType<IToolingMcConfig>().FirstOrDefault();
            if (toolingMcConfig is not null)
            {
                // The tooling position is set only when one of its two elements has text. The
                // rotary tooling pose has no fallback name.
                if ((ParseOptionalVector(ncEnvXml.Element(StringTable.ToolingMcXyzElement()))
                    ?? ParseOptionalVector(ncEnvXml.Element(StringTable.LegacyToolingMcXyzElement()))) is { } toolingMcXyz)
                    toolingMcConfig.ToolingMcXyz = toolingMcXyz;
                if (ParseOptionalVector(ncEnvXml.Element(StringTable.ToolingMcAbcElement())) is { } toolingMcAbc)
                    toolingMcConfig.ToolingMcAbc_deg = toolingMcAbc;

                var toolingTimeXml = ncEnvXml.Element(StringTable.ToolingTimeElement());
                // A tooling-time element is read as an XML duration and takes priority over a
                // plain seconds element. Malformed text in either makes XmlConvert throw.
                if (toolingTimeXml is not null)
                    toolingMcConfig.ToolingTime = XmlConvert.ToTimeSpan(toolingTimeXml.Value);
                else if (ncEnvXml.Element(StringTable.ToolingSecondsElement()) is { } toolingSecondsXml)
                    toolingMcConfig.ToolingTime = TimeSpan.FromSeconds(XmlConvert.ToDouble(toolingSecondsXml.Value));
            }

            // The linear rapid rate falls back to 20000 when the element is missing or its text
            // does not parse as a number. The same rate goes to all three linear names.
            var linearRapidRate = XmlUtil.TryToDouble(ncEnvXml.Element(StringTable.RapidFeedrateElement())?.Value, out var rapidRate)
                ? rapidRate : 20000d;
            var rapidFeedrateConfig = targetDeps.OfType<IRapidFeedrateConfig>().FirstOrDefault();
            if (rapidFeedrateConfig is not null)
            {
                rapidFeedrateConfig.SetLinearAxisRapidRate_mmdmin(StringTable.CachedText152(), linearRapidRate);
                rapidFeedrateConfig.SetLinearAxisRapidRate_mmdmin(StringTable.CachedText153(), linearRapidRate);
                rapidFeedrateConfig.SetLinearAxisRapidRate_mmdmin(StringTable.CachedText154(), linearRapidRate);
            }

            // Each rotary component is scaled by 360 before being passed to a
            // per-degree-per-minute setter, so 2 becomes 720. NaN components are skipped and leave
            // that axis unchanged.
            if (ParseOptionalVector(ncEnvXml.Element(StringTable.RotaryRapidRateElement())) is { } rotaryRapidRate
                && rapidFeedrateConfig is not null)
            {
                if (!double.IsNaN(rotaryRapidRate.X))
                    rapidFeedrateConfig.SetRotaryAxisRapidRate_degdmin(StringTable.CachedText155(), rotaryRapidRate.X * 360d);
                if (!double.IsNaN(rotaryRapidRate.Y))
                    rapidFeedrateConfig.SetRotaryAxisRapidRate_degdmin(StringTable.CachedText156(), rotaryRapidRate.Y * 360d);
                if (!double.IsNaN(rotaryRapidRate.Z))
                    rapidFeedrateConfig.SetRotaryAxisRapidRate_degdmin(StringTable.CachedText157(), rotaryRapidRate.Z * 360d);
            }

            var strokeLimitConfig = targetDeps.OfType<IStrokeLimitConfig>().FirstOrDefault();
            if (strokeLimitConfig is not null)
            {
                // The linear limits accept a third, alternate element name. The rotary call passes
                // null, so it has only the primary and legacy names.
                PopulateStrokeLimits(ncEnvXml, strokeLimitConfig, StringTable.LinearStrokeElement(), StringTable.LegacyLinearStrokeElement(), StringTable.AlternateLinearStrokeElement(),
                    [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154()]);
                PopulateStrokeLimits(ncEnvXml, strokeLimitConfig, StringTable.RotaryStrokeElement(), StringTable.LegacyRotaryStrokeElement(), null,
                    [StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157()]);
            }
        }

        /// <summary>
        /// Unlike PopulateLegacyMachineConfig, this fills only axes that have no limit yet. It
        /// returns the axis names it actually changed, and the list is empty on null input or when
        /// no stroke-limit config exists.
        /// </summary>
        public static List<string> PopulateLegacyStrokeLimitsWhereUnset(XElement ncEnvXml, List<INcDependency> targetDeps)
        {
            var applied = new List<string>();
            if (ncEnvXml is null || targetDeps is null) return applied;

            var strokeLimitConfig = targetDeps.OfType<IStrokeLimitConfig>().FirstOrDefault();
            if (strokeLimitConfig is null) return applied;

            PopulateStrokeLimitsRecorded(ncEnvXml, strokeLimitConfig, StringTable.LinearStrokeElement(), StringTable.LegacyLinearStrokeElement(), StringTable.AlternateLinearStrokeElement(),
                [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154()], applied);
            PopulateStrokeLimitsRecorded(ncEnvXml, strokeLimitConfig, StringTable.RotaryStrokeElement(), StringTable.LegacyRotaryStrokeElement(), null,
                [StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157()], applied);

            return applied;
        }

        private static void PopulateStrokeLimitsRecorded(
            XElement ncEnvXml,
            IStrokeLimitConfig strokeLimitConfig,
            string primaryName,
            string legacyName,
            string attribute0Name,
            string[] axisNames,
            List<string> applied)
        {
            // Looks for the element under the primary name, then the legacy name, then the
            // alternate name if one was given. Only the first child is read, and it must hold both
            // a negative and a positive element.
            var strokeLimitsXml = ncEnvXml.Element(primaryName)
                ?? ncEnvXml.Element(legacyName)
                ?? (attribute0Name is null ? null : ncEnvXml.Element(attribute0Name));
            var timestampXml = strokeLimitsXml?.Elements().FirstOrDefault();
            var negativeXml = timestampXml?.Element(StringTable.CachedText182());
            var positiveXml = timestampXml?.Element(StringTable.CachedText183());
            if (negativeXml is null || positiveXml is null) return;

            var negative = new vec3d_t(negativeXml.Value);
            var positive = new vec3d_t(positiveXml.Value);
            for (var index = 0; index < 3; index++)
            {
                var axisName = axisNames[index];
                // An axis that already has either limit set is left completely alone.
                if (strokeLimitConfig.GetNegativeLimit(axisName) is not null
                    || strokeLimitConfig.GetPositiveLimit(axisName) is not null) continue;

                var negativeLimit = negative.At(index);
                var positiveLimit = positive.At(index);
                // Skips inverted pairs. A NaN comparison is false, so NaN passes this check and is
                // then dropped by the finite test. Example: negative NaN, positive 300 sets only
                // the positive limit, and the axis is still recorded.
                if (negativeLimit > positiveLimit) continue;
                var changed = false;
                if (double.IsFinite(negativeLimit)) { strokeLimitConfig.SetNegativeLimit(axisName, negativeLimit); changed = true; }
                if (double.IsFinite(positiveLimit)) { strokeLimitConfig.SetPositiveLimit(axisName, positiveLimit); changed = true; }
                if(changed == true) applied.Add(axisName);
            }
        }

        /// <summary>
        /// Same lookup as the recorded variant, but it overwrites existing limits and writes
        /// non-finite values as they are. Only an inverted pair, where negative is greater than
        /// positive, skips an axis.
        /// </summary>
        private static void PopulateStrokeLimits(
            XElement ncEnvXml,
            IStrokeLimitConfig strokeLimitConfig,
            string primaryName,
            string legacyName,
            string attribute0Name,
            string[] axisNames)
        {
            var strokeLimitsXml = ncEnvXml.Element(primaryName)
                ?? ncEnvXml.Element(legacyName)
                ?? (attribute0Name is null ? null : ncEnvXml.Element(attribute0Name));
            var timestampXml = strokeLimitsXml?.Elements().FirstOrDefault();
            var negativeXml = timestampXml?.Element(StringTable.CachedText182());
            var positiveXml = timestampXml?.Element(StringTable.CachedText183());
            if (negativeXml is null || positiveXml is null) return;

            var negative = new vec3d_t(negativeXml.Value);
            var positive = new vec3d_t(positiveXml.Value);
            for (var index = 0; index < 3; index++)
            {
                if (negative.At(index) > positive.At(index)) continue;

                strokeLimitConfig.SetNegativeLimit(axisNames[index], negative.At(index));
                strokeLimitConfig.SetPositiveLimit(axisNames[index], positive.At(index));
            }
        }

        /// <summary>
        /// Returns null for a missing element or empty text. Otherwise the text is parsed by the
        /// vec3d_t string constructor.
        /// </summary>
        private static vec3d_t? ParseOptionalVector(XElement xml)
            => xml is null || string.IsNullOrEmpty(xml.Value) ? null : new vec3d_t(xml.Value);

        #endregion

        #region Legacy per-case data (Heidenhain datum + tool offset + ISO frame)

        /// <summary>
        /// Loads tool offsets, coordinate offsets and, for one brand only, the datum preset and
        /// shift tables.
        /// </summary>
        public static void PopulateLegacyPerCaseData(XElement ncEnvXml, List<INcDependency> targetDeps)
        {
            if (ncEnvXml is null || targetDeps is null) return;

            var toolOffsetTable = targetDeps.OfType<ToolOffsetTable>().FirstOrDefault();
            if (toolOffsetTable is not null
                && ncEnvXml.Element(StringTable.ToolOffsetTableElement()) is { } toolOffsetsXml)
            {
                foreach (var rowXml in toolOffsetsXml.Elements(StringTable.RowElement()))
                {
                    // Skips rows without an integer tool id or without an offset element. Any of
                    // the four missing offset values becomes 0.
                    if (!int.TryParse(rowXml.Attribute(StringTable.ToolIdAttribute())?.Value, out var toolId)) continue;
                    var offsetXml = rowXml.Element(StringTable.OffsetElement());
                    if (offsetXml is null) continue;
                    toolOffsetTable.SetToolOffset(
                        toolId,
                        ((double?)offsetXml.Element(StringTable.CachedString763())).GetValueOrDefault(),
                        ((double?)offsetXml.Element(StringTable.CachedString764())).GetValueOrDefault(),
                        ((double?)offsetXml.Element(StringTable.CachedString765())).GetValueOrDefault(),
                        ((double?)offsetXml.Element(StringTable.CachedString766())).GetValueOrDefault());
                }
            }

            var isoCoordinateConfigs = targetDeps.OfType<IIsoCoordinateConfig>().ToList();
            if (isoCoordinateConfigs.Count > 0)
            {
                var isoCoordinateXml = ncEnvXml.Element(IsoCoordinateTable.XName)
                    ?? ncEnvXml.Element(StringTable.LegacyIsoCoordinateElement());
                if (isoCoordinateXml is not null)
                {
                    foreach (var coordinateEntry in new IsoCoordinateTable(isoCoordinateXml))
                    {
                        // Sends each coordinate entry to the first config that accepts its id, or
                        // to the first config in the list when none does.
                        var coordinateIdFilter = new CoordinateIdFilter { CoordinateEntry = coordinateEntry };
                        (isoCoordinateConfigs.FirstOrDefault(coordinateIdFilter.HasCoordinateId) ?? isoCoordinateConfigs[0])
                            .SetCoordinateOffset(coordinateEntry.Key, coordinateEntry.Value);
                    }
                }
            }

            // Uses the same default brand text as FromLegacyNcEnvXml, so a missing brand element
            // resolves the same way in both places.
            if ((ncEnvXml.Element(StringTable.ControllerBrandElement())?.Value ?? StringTable.CachedText267())
                == StringTable.CachedText269())
            {
                var table = targetDeps.OfType<HeidenhainDatumTable>().FirstOrDefault();
                if (table is not null)
                {
                    ReadIndexedVectors(ncEnvXml.Element(StringTable.DatumPresetTableElement()), table.DatumPresetTable);
                    ReadIndexedVectors(ncEnvXml.Element(StringTable.DatumShiftTableElement()), table.DatumShiftTable);
                }
            }
        }

        /// <summary>
        /// Fills the dictionary from row elements that have an integer key attribute. Rows with a
        /// missing or non-integer key are skipped, and a repeated key overwrites the earlier value.
        /// </summary>
        private static void ReadIndexedVectors(
            XElement xml,
            Dictionary<int, vec3d_t> target)
        {
            if (xml is null) return;
            foreach (var rowXml in xml.Elements(StringTable.RowElement()))
            {
                var keyText = rowXml.Attribute(StringTable.KeyAttribute())?.Value;
                if (keyText is null || !int.TryParse(keyText, out var key)) continue;
                // The row text is parsed as comma-separated values into a vector.
                target[key] = vec3d_t.ParseByCsv(rowXml.Value);
            }
        }
        #endregion
    }
}
