/*
 * Build handles a G65 section in a block. It reads the program number and repeat count, keeps the
 * arguments whose address appears in FanucMacroArgumentMap, and removes the section. It then
 * checks in turn for a program number, a call depth below MaxCallDepth, a macro file that
 * resolves, and an available segmenter and syntax piece layer. Each failed check reports a
 * diagnostic and leaves a not-executed call record via ClearMemorizedMacroCall. On success it
 * prepends a piece source built from the macro file to the first layer and stores the call record
 * on the block.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// Non-modal macro call (G65 P_ L_ arguments). The called program is inlined <see cref="CountParam"/>
    /// times after the calling block, each piece in its own <see cref="MacroFrame"/> with the arguments
    /// bound to its local variables (<see cref="FanucMacroArgumentMap"/>).
    /// </summary>
    public class FanucMacroCallSyntax : ISituNcSyntax
    {
        /// <summary>Section of the parsed call (the code of the parameterized flag).</summary>
        public const string Code = "G65";
        /// <summary>
        /// The parameter names are shared with FanucSyntaxUtil, so this call reads the same
        /// addresses as the other Fanuc call syntaxes.
        /// </summary>
        public const string ProgramParam = Syntaxs.FanucSyntaxUtil.ProgramParam;
        public const string CountParam = Syntaxs.FanucSyntaxUtil.CountParam;

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new FanucMacroCallSyntax(e));
        }

        public static string XName => nameof(FanucMacroCallSyntax);

        /// <summary>Nesting level beyond which a call is not followed.</summary>
        public int MaxCallDepth { get; set; } = SubProgramCallSyntax.DefaultMaxCallDepth;

        public FanucMacroCallSyntax() { }

        public FanucMacroCallSyntax(XElement src)
        {
            // MaxCallDepth changes only when the element parses as an invariant integer. Otherwise
            // the default is kept.
            if (int.TryParse(src?.Element(nameof(MaxCallDepth))?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var depth))
                MaxCallDepth = depth;
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, new XElement(nameof(MaxCallDepth), MaxCallDepth.ToString(CultureInfo.InvariantCulture)));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var root = SoftNcUtil.GetNestedObject(json);
            if (root?[Code] is not JsonObject call) return;
            var piece = syntaxPieceNode.Value;
            int? n = SoftNcUtil.GetParsedInt(call, ProgramParam, piece, ncDiagnosticProgress);
            // A missing count means one repetition, so "G65 P9010 A1" gives l = 1.
            int l = SoftNcUtil.GetParsedInt(call, CountParam, piece, ncDiagnosticProgress) ?? 1;
            var arguments = new JsonObject();
            // Map compares case-insensitively and holds neither P nor L, so "G65 P9010 L2 A1.5 X3"
            // keeps {A:1.5, X:3}. DeepClone is needed because a JSON node can have only one
            // parent.
            foreach (var kv in call)
                if (FanucMacroArgumentMap.Map.ContainsKey(kv.Key))
                    arguments[kv.Key] = kv.Value?.DeepClone();
            // The section is removed before any check, so a call that is not followed leaves no
            // G65 section behind.
            root.Remove(Code);
            SoftNcUtil.PruneEmptyEntries(json);

            if (n is not int programNo)
            {
                ncDiagnosticProgress?.UnsupportedErrorFmt(piece, XName, $"{Code} has no program number {ProgramParam}; the macro is not called.");
                ClearMemorizedMacroCall(json, null, Code);
                return;
            }
            // Depth is the frame count under CallStackKey, else under CallStkIncluded, else 0.
            // With MaxCallDepth 4, four frames block the call and three let it proceed.
            int depth = (json[CallStackUtil.CallStackKey]?[CallStackUtil.FramesKey] as JsonArray)?.Count
                ?? (json[NcKeywords.CallStkIncluded]?[CallStackUtil.FramesKey] as JsonArray)?.Count ?? 0;
            if (depth >= MaxCallDepth)
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(piece, XName, $"{Code} {ProgramParam}{programNo} is not called: the call depth {depth} reaches the limit {MaxCallDepth}.");
                ClearMemorizedMacroCall(json, programNo, Code);
                return;
            }
            // Only the first ProjectFolderDependency and the first SubProgramFolderConfig are
            // consulted when resolving the macro file.
            string baseDirectory = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
            var folderConfig = ncDependencyList?.OfType<SubProgramFolderConfig>().FirstOrDefault();
            var resolved = MacroFileResolver.ResolveWithProgress(folderConfig?.InternalFolder, programNo, baseDirectory, ncDiagnosticProgress?.AsMessageSink(piece));
            if (resolved is not { } file)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(piece, XName, $"Macro program O{programNo} ({Code}) not found under \"{folderConfig?.InternalFolder}\" or \"{baseDirectory}\" ({MacroFileResolver.Extension}).");
                ClearMemorizedMacroCall(json, programNo, Code);
                return;
            }
            var segmenter = ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;
            var layers = ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
            // An empty layer list fails just as a missing one does, since the inlined source goes
            // into layers[0].
            if (segmenter is null || layers is null || layers.Count == 0)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(piece, XName, $"{Code} {ProgramParam}{programNo} cannot be inlined: {nameof(SegmenterDependency)} or {nameof(SyntaxPieceLayerDependency)} is missing.");
                ClearMemorizedMacroCall(json, programNo, Code);
                return;
            }
            MacroInlineUtil.ReportUnevaluatedArgs(arguments, Code, piece, ncDiagnosticProgress);
            var callRecord = new JsonObject
            {
                [HiJP.Phase] = Code,
                [HiJP.n] = programNo,
                [HiJP.h] = l,
                [HiJP.calledFile] = file.FileName,
                [HiJP.arguments] = arguments.DeepClone(),
            };
            // The inlined sentences start one past the last sentence index of the first layer. The
            // pushed call stack is built from this block's JSON and its file path.
            layers[0].PrependSource(MacroInlineUtil.CreatePieceSource(
                piece, file, l, MacroInlineUtil.BuildLocalBindings(arguments), callRecord,
                CallStackUtil.BuildPushedCallStack(json, piece.Sentence?.FilePath),
                ncDependencyList.OfType<FileIndexCounterDependency>().FirstOrDefault(), segmenter, ncDependencyList,
                layers[0].Last.Value.SentenceIndex + 1, ncDiagnosticProgress, CancellationTokenDependency.TokenOf(ncDependencyList)));
            json[NcKeywords.CallRcd] = callRecord;
        }

        /// <summary>
        /// Drops the memorized (modal) macro call of a block and records the call as not executed,
        /// so that the block keeps a trace of the call that was not followed.
        /// </summary>
        public static void ClearMemorizedMacroCall(JsonObject json, int? n, string term)
        {
            // Any memorized modal call is dropped, and any existing call record is replaced. A G65
            // without P leaves {Phase:"G65", NOT_EXECUTED:true}.
            json.Remove(HiJP.FanucModalMacroCall);
            var record = new JsonObject { [HiJP.Phase] = term };
            if (n.HasValue) record[HiJP.n] = n.Value;
            record[ConstName.NOT_EXECUTED] = true;
            json[NcKeywords.CallRcd] = record;
        }
    }
}
