/*
 * Handles modal macro calls in two passes over the same sentence chain, selected by Phase. In
 * Setup, a sentence whose segment has a Macro object gets n and h parsed and the file path
 * resolved. Its mapped arguments are copied, the Macro entries are stripped, and a canonical
 * FanucModalMacroCall object is written. A passthrough-marked sentence gets a passthrough-phase
 * object instead. Any other sentence deep-clones a Macro-phase call from the previous sentence. In
 * Expansion, a top-level sentence whose own and previous calls are both Macro phase gets the
 * called program prepended to the first syntax piece layer, so it reads what Setup left on both
 * nodes.
 */
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// FANUC modal subprogram call (G66/G67) syntax. Public ISituNcSyntax entry point for both
    /// setup (G66 detection and sentence stripping) and expansion (inlining the memorized call).
    /// </summary>
    public class FanucModalMacroSyntax : ISituNcSyntax
    {
        /// <summary>Distinguishes the two passes wired to the same XML element. Setup writes the
        /// canonical <c>"FanucModalMacroCall"</c> sub-object; Expansion inlines pending modal calls.</summary>
        public enum SyntaxPhase { Setup, Expansion }

        private const string ModalCallCode = "G66";
        private const string ModalCancelCode = "G67";

        /// <summary>
        /// TryAdd leaves an existing generator under the same key in place, so calling Reg again on
        /// one factory does not replace an earlier registration.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, baseDirectory, relFile, progress, args) => new FanucModalMacroSyntax(e));
        }

        public static string XName => nameof(FanucModalMacroSyntax);

        /// <summary>
        /// A parameterless instance, or XML without a Phase element, runs the Setup pass.
        /// </summary>
        public SyntaxPhase Phase { get; set; } = SyntaxPhase.Setup;

        /// <summary>New Setup instance.</summary>
        public static FanucModalMacroSyntax Setup => new FanucModalMacroSyntax { Phase = SyntaxPhase.Setup };

        /// <summary>New Expansion instance.</summary>
        public static FanucModalMacroSyntax Expansion => new FanucModalMacroSyntax { Phase = SyntaxPhase.Expansion };

        public FanucModalMacroSyntax() { }

        public FanucModalMacroSyntax(XElement src)
        {
            if (src is null) return;
            string phaseText = src.Element(HiJP.Phase)?.Value;
            // Parsing ignores case, and Enum.TryParse also accepts a numeric string, so "1"
            // selects Expansion; empty or unknown text keeps the default Setup.
            if (!string.IsNullOrEmpty(phaseText) && Enum.TryParse<SyntaxPhase>(phaseText, ignoreCase: true, out var phase))
                Phase = phase;
        }

        /// <summary>
        /// Writes Phase so the XElement constructor restores the same pass when the source is read
        /// back.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName, new XElement(HiJP.Phase, Phase.ToString()));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            switch (Phase)
            {
                case SyntaxPhase.Setup:
                    BuildSetup(syntaxPieceNode, ncDependencyList, ncDiagnosticProgress);
                    break;
                case SyntaxPhase.Expansion:
                    BuildExpansion(syntaxPieceNode, ncDependencyList, ncDiagnosticProgress);
                    break;
            }
        }

        /// <summary>G66 detection and sentence transition. Three paths share the Setup phase:
        /// JSON-node-based positional call; passthrough flag; and carrying over the memorized call
        /// of the previous sentence.</summary>
        private void BuildSetup(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var sentenceJson = syntaxPieceNode.Value.JsonObject;
            var segJson = SoftNcUtil.GetNestedObject(sentenceJson);
            var pieceHere = syntaxPieceNode.Value;

            // The three paths are exclusive: each returns, so a Macro object wins over the
            // passthrough flag, and carry-over only runs when neither is present.
            if (segJson?[HiJP.Macro] is JsonObject macroNode)
            {
                ApplySetupPositional(sentenceJson, segJson, macroNode, pieceHere, ncDependencyList, ncDiagnosticProgress);
                return;
            }

            if (segJson != null && SoftNcUtil.HasFlagInArray(segJson, HiJP.ModalMacroPassthroughMarker))
            {
                ApplySetupXml(sentenceJson, segJson);
                return;
            }

            // Only a Macro-phase call is carried forward, so a passthrough-phase object on the
            // previous sentence ends the chain here.
            var macroCallNode = syntaxPieceNode.Previous?.Value.JsonObject?[HiJP.FanucModalMacroCall] as JsonObject;
            if (macroCallNode is null) return;

            if (macroCallNode[HiJP.Phase]?.GetValue<string>() != HiJP.Macro) return;
            // The clone is needed because a JsonNode can have only one parent; reusing the
            // previous node's object would throw or detach it.
            sentenceJson[HiJP.FanucModalMacroCall] = macroCallNode.DeepClone();
        }

        /// <summary>
        /// Positional Setup path. Parse <c>n</c>, <c>h</c> and any FanucMacroArgumentMap arguments from the
        /// JSON node, resolve the called file path, strip the flag, and write a flat canonical sub-object
        /// that Expansion can consume verbatim.
        /// </summary>
        private static void ApplySetupPositional(JsonObject sentenceJson, JsonObject segJson, JsonObject callNode, SyntaxPiece? pieceHere, List<INcDependency>? dependencies, NcDiagnosticProgress? progress)
        {
            int? n = SoftNcUtil.GetParsedInt(callNode, HiJP.n, pieceHere, progress);
            // h falls back to 1 when the entry is missing or does not parse.
            int h = SoftNcUtil.GetParsedInt(callNode, HiJP.h, pieceHere, progress) ?? 1;

            string? resolvedPath = null;

            // Without n there is nothing to resolve, and calledFile is left out of the canonical
            // call below.
            if (n is int nNum)
            {
                // Only the first ProjectFolderDependency and the first SubProgramFolderConfig are
                // consulted; if either is missing, its null is passed on to the resolver.
                string? baseDirectory = dependencies?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
                var folderConfig = dependencies?.OfType<SubProgramFolderConfig>().FirstOrDefault();
                resolvedPath = MacroFileResolver.Resolve(folderConfig?.InternalFolder, nNum, baseDirectory)?.FileName;
            }

            var arguments = new JsonObject();
            // Keys not in FanucMacroArgumentMap are dropped, and n and h are skipped since they
            // have their own fields. For example, a call with n 9010, no h and one mapped argument
            // yields a canonical call with n 9010, h 1 and that argument alone.
            foreach (var kv in callNode)
            {
                if (kv.Key == HiJP.n || kv.Key == HiJP.h) continue;
                if (!FanucMacroArgumentMap.Map.ContainsKey(kv.Key)) continue;
                arguments[kv.Key] = kv.Value?.DeepClone();
            }

            MacroInlineUtil.ReportUnevaluatedArgs(arguments, HiJP.Macro, pieceHere, progress);

            // Stripping happens after the arguments are copied, because it removes the Macro
            // object they are read from.
            ConvertToPassthroughSentence(sentenceJson, segJson);

            var canonicalCall = new JsonObject
            {
                [HiJP.Phase] = HiJP.Macro,
            };
            if (n is int nv) canonicalCall[HiJP.n] = nv;
            canonicalCall[HiJP.h] = h;
            if (resolvedPath != null) canonicalCall[HiJP.calledFile] = resolvedPath;
            canonicalCall[HiJP.arguments] = arguments;
            // Replaces any call carried into this sentence, so a later positional call overrides
            // the memorized one.
            sentenceJson[HiJP.FanucModalMacroCall] = canonicalCall;
        }

        /// <summary>
        /// Passthrough Setup path. Strips the passthrough flag and writes the passthrough sub-object.
        /// </summary>
        private static void ApplySetupXml(JsonObject sentenceJson, JsonObject segJson)
        {
            SoftNcUtil.RemoveFlagFromArray(segJson, HiJP.ModalMacroPassthroughMarker);
            SoftNcUtil.PruneEmptyEntries(sentenceJson);
            // Expansion ignores this phase at its second guard, so a passthrough sentence is never
            // inlined.
            sentenceJson[HiJP.FanucModalMacroCall] = new JsonObject { [HiJP.Phase] = HiJP.ModalMacroPassthroughMarker };
        }

        private static void ConvertToPassthroughSentence(JsonObject sentenceJson, JsonObject segJson)
        {
            // Removes both the flag entry and the Macro object itself, then prunes containers left
            // empty.
            SoftNcUtil.RemoveFlagFromArray(segJson, HiJP.Macro);
            segJson.Remove(HiJP.Macro);
            SoftNcUtil.PruneEmptyEntries(sentenceJson);
        }

        /// <summary>
        /// Expansion path: for a top-level sentence carrying a memorized macro call that was also
        /// memorized on the previous sentence, resolve the called file, and prepend the expanded
        /// pieces of the called program to the first syntax piece layer.
        /// </summary>
        private void BuildExpansion(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var nodeJson = syntaxPieceNode.Value.JsonObject;
            var memorizedNode = nodeJson[HiJP.FanucModalMacroCall] as JsonObject;
            if  (memorizedNode is null) return;
            if (memorizedNode[HiJP.Phase]?.GetValue<string>() != HiJP.Macro) return;
            if (MacroFrame.Get(nodeJson) != 0) return; // already a macro-body piece
            // Only sentences with a gMacroCycle entry trigger an inline; other sentences keep the
            // memorized call without expanding.
            if (nodeJson[HiJP.gMacroCycle] is null) return;
            // Requiring the call on the previous sentence too means the sentence that set up the
            // call does not expand itself, because its predecessor carries no call.
            if (syntaxPieceNode.Previous?.Value.JsonObject?[HiJP.FanucModalMacroCall] is not JsonObject prevMemorizedNode) return;
            if (prevMemorizedNode[HiJP.Phase]?.GetValue<string>() != HiJP.Macro) return;

            var n = memorizedNode[HiJP.n]?.GetValue<int>();
            var h = memorizedNode[HiJP.h]?.GetValue<int>() ?? 1;
            if (n is null)
            {
                // A memorized call without n cannot be resolved, so it is cleared without a
                // number.
                FanucMacroCallSyntax.ClearMemorizedMacroCall(nodeJson, null, HiJP.Macro);
                return;
            }
            string? baseDirectory = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
            var folderConfig = ncDependencyList?.OfType<SubProgramFolderConfig>().FirstOrDefault();
            var resolved = MacroFileResolver.ResolveWithProgress(folderConfig?.InternalFolder, n.Value, baseDirectory, ncDiagnosticProgress?.AsMessageSink(syntaxPieceNode.Value));
            if (resolved is null)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(syntaxPieceNode.Value, HiDiag.FanucModalMacro, $"Modal macro program O{n} (non-modal call) not found under subPgFolder \"{folderConfig?.InternalFolder}\" or main program folder \"{baseDirectory}\". Cherry-picked call preserved.");
                // Clearing here after the diagnostic lets the sentence continue without an inline;
                // the number is passed to the clear.
                FanucMacroCallSyntax.ClearMemorizedMacroCall(nodeJson, n, HiJP.Macro);
                return;
            }
            var previousSyntaxs = ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;
            var syntaxPieceLayers = ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
            // Without a segmenter or at least one layer there is nowhere to inline into, so the
            // call is cleared without a diagnostic.
            if (previousSyntaxs is null || syntaxPieceLayers is null || syntaxPieceLayers.Count == 0)
            {
                FanucMacroCallSyntax.ClearMemorizedMacroCall(nodeJson, n, HiJP.Macro);
                return;
            }
            var fileIndexCounterDependency = ncDependencyList?.OfType<FileIndexCounterDependency>().FirstOrDefault();
            // A missing arguments object is treated as empty, so BuildLocalBindings receives no
            // bindings instead of null.
            var memorizedArguments = memorizedNode[HiJP.arguments] as JsonObject ?? new JsonObject();
            // The call is rebuilt here with the file name just resolved, not the calledFile Setup
            // may have stored.
            var memorizedCallJson = new JsonObject
            {
                [HiJP.Phase] = HiJP.Macro,
                [HiJP.n] = n.Value,
                [HiJP.h] = h,
                [HiJP.calledFile] = resolved.Value.FileName,
                [HiJP.arguments] = memorizedArguments.DeepClone(),
            };
            // The sentence JSON is passed as the block-skip marker only when GlobalBlockSkip_n has
            // no Skipped entry; otherwise null goes to the call stack builder.
            var incomingBlockSkipMarker = (nodeJson[HiJP.GlobalBlockSkip_n] as JsonObject)?[HiJP.Skipped] is null ? nodeJson : null;
            var callStack = CallStackUtil.BuildPushedCallStack(incomingBlockSkipMarker, syntaxPieceNode.Value.Sentence?.FilePath);
            // Inlined pieces start their sentence numbering one past the last sentence index of
            // the first layer, so they continue after what is already there.
            syntaxPieceLayers[0].PrependSource(MacroInlineUtil.CreatePieceSource(
                syntaxPieceNode.Value, resolved.Value, h,
                MacroInlineUtil.BuildLocalBindings(memorizedArguments), memorizedCallJson,
                callStack, fileIndexCounterDependency,
                previousSyntaxs, ncDependencyList, syntaxPieceLayers[0].Last.Value.SentenceIndex + 1, ncDiagnosticProgress, CancellationTokenDependency.TokenOf(ncDependencyList)));
        }
    }
}
