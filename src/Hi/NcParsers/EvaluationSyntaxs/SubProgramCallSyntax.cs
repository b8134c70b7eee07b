/*
 * Expands sub-program calls and returns while NC syntax pieces are evaluated, using each piece's
 * JSON. SubProgramCallSyntax looks for an M98 or M198 object in the piece's nested object and
 * checks the call depth against the call-stack frames. It then resolves the numbered macro file
 * and prepends a SyntaxPieceWalker to the first layer; the walker segments that file once per
 * called time. SubProgramReturnSyntax removes the return code and pops the call stack. It then
 * either asks the current walker to skip or re-segments the caller file from the requested label.
 * Both rely on shared dependencies from ncDependencyList and record outcomes under CALLEE_INFO or
 * CALLER_INFO_NOT_EXECUTED in the piece JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>
    /// Turns an M98 or M198 call word in a piece into queued sub-program pieces, or into a
    /// not-executed marker when the call cannot proceed.
    /// </summary>
    public class SubProgramCallSyntax : ISituNcSyntax
    {
        /// <summary>
        /// JSON keys looked up in the piece's nested object; M98 is checked first, so M98 wins when
        /// both are present.
        /// </summary>
        private const string M98 = "M98";
        private const string M198 = "M198";

        /// <summary>
        /// Default recursion limit for sub-program calls.
        /// </summary>
        public const int DefaultMaxCallDepth = 15;

        /// <summary>
        /// TryAdd keeps any generator already registered under XName, so calling Reg twice does not
        /// replace it.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, Generator);
        }

        /// <summary>
        /// Only src is used; the directory, file, progress and extra arguments are ignored.
        /// </summary>
        private static object Generator(XElement src, string baseDirectory, string relFile, IProgress<IMessage>? progress, params object?[] args)
            => new SubProgramCallSyntax(src);

        public static string XName => XmlConstNames.SubProgramCallSyntax;

        /// <summary>
        /// Stays at DefaultMaxCallDepth unless the XML source or the MaxCallDepth setter changes
        /// it.
        /// </summary>
        private int maxCallDepth = DefaultMaxCallDepth;

        public SubProgramCallSyntax()
        {
        }

        /// <summary>
        /// XML source の復元コンストラクタ。
        /// </summary>
        public SubProgramCallSyntax(XElement? src)
        {
            // A missing element or text that does not parse as an integer leaves the default in
            // place. Parsing uses the invariant culture, so "20" gives 20 under any locale.
            string? depthText = src?.Element(ConstName.MaxCallDepth)?.Value;
            if (!string.IsNullOrEmpty(depthText)
                && int.TryParse(depthText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int depth))
            {
                this.MaxCallDepth = depth;
            }
        }

        /// <summary>
        /// Writes only MaxCallDepth, in the same element and culture that the XML constructor reads
        /// back.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(
                XName,
                new XElement(
                    ConstName.MaxCallDepth,
                    this.maxCallDepth.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        public string Name
        {
            get { return XName; }
        }

        /// <summary>
        /// Maximum nesting level that this syntax tolerates before
        /// an overflow warning is emitted and the call is aborted. Defaults to
        /// <see cref="DefaultMaxCallDepth"/>.
        /// </summary>
        public int MaxCallDepth
        {
            get { return this.maxCallDepth; }
            set { this.maxCallDepth = value; }
        }

        /// <summary>
        /// Returns early when there is no nested object or no call word. Each failure path removes
        /// the operator and leaves a not-executed marker. On success the operator is removed and
        /// the sub-program pieces are queued in front of layer 0.
        /// </summary>
        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList,
            NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var currentJson = syntaxPieceNode.Value.JsonObject;

            var root = SoftNcUtil.GetNestedObject(currentJson);
            if (root is null)
            {
                return;
            }

            // When both words are present, only M98 is processed and the M198 entry is left in
            // place.
            bool hasM98 = root[M98] is JsonObject;
            bool hasM198 = !hasM98 && root[M198] is JsonObject;
            if (!hasM98 && !hasM198)
            {
                return;
            }

            string operatorKey = hasM98 ? M98 : M198;
            var operatorExec = root[operatorKey] as JsonObject;
            SyntaxPiece pieceSituation = syntaxPieceNode.Value;

            var programNo = SoftNcUtil.GetParsedInt(operatorExec, SystemWordNames.PROGRAM_NO, pieceSituation, ncDiagnosticProgress);
            // Defaults to one call when no called-times value is parsed.
            int calledTimes = SoftNcUtil.GetParsedInt(operatorExec, SystemWordNames.CALLED_TIMES, pieceSituation, ncDiagnosticProgress) ?? 1;

            if (!programNo.HasValue)
            {
                // An error is raised here only when the program-number word is absent. A present
                // but unparsed value gets no message from this method.
                if (operatorExec?[SystemWordNames.PROGRAM_NO] is null)
                {
                    ncDiagnosticProgress?.UnsupportedErrorFmt(
                        pieceSituation,
                        ConstName.CALL_NO_PROGRAM_NO_ERROR,
                        $"`{operatorKey}` に指定されたProgram番号のコードが存在しません。");
                }

                // The marker carries no program number because none was parsed.
                RemoveOperatorCalleeIndex(root, currentJson, operatorKey);
                SetOperatorMarker(currentJson, operatorKey, null);

                return;
            }

            int currentDepth = 0;
            // Depth is the number of frames already pushed. A piece of the main file has no stack,
            // so its depth is 0. With the default limit of 15, a call made from depth 15 is
            // refused.
            var callStackArray = currentJson[CallStackUtil.CallStackKey]?[CallStackUtil.FramesKey] as JsonArray;
            currentDepth = callStackArray?.Count ?? 0;

            if (currentDepth >= MaxCallDepth)
            {
                RemoveOperatorCalleeIndex(root, currentJson, operatorKey);
                SetOperatorMarker(currentJson, operatorKey, programNo);
                ncDiagnosticProgress?.UnsupportedWarningFmt(
                    pieceSituation,
                    ConstName.TOO_DEEP_CALL_WARNING,
                    $"`{operatorKey}` を{MaxCallDepth}階層を超える回数呼び出そうとしたため、深さ制限による中断が発生しました。指定回数:{programNo}  呼び出し階層:{currentDepth}  制限:{MaxCallDepth}");
                return;
            }

            // Each dependency lookup takes the first entry of its type and yields null when the
            // list is null or has none.
            string baseDirectory = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
            var factory = ncDependencyList?.OfType<SubProgramFolderConfig>().FirstOrDefault();

            // The external folder is used only for M198 and only when it is configured. Every
            // other case uses the internal folder, which may itself be null.
            bool useExternalMode = hasM198 && factory?.ExternalFolder is not null;
            string selectedFolder = useExternalMode
                ? factory!.ExternalFolder!
                : factory?.InternalFolder;

            var resolved = MacroFileResolver.ResolveWithProgress(
                selectedFolder, programNo.Value, baseDirectory, ncDiagnosticProgress?.AsMessageSink(pieceSituation));
            if (!resolved.HasValue)
            {
                // The three messages separate an M98 miss, an M198 miss in the external folder,
                // and an M198 miss when no external folder is set.
                if (!hasM198)
                {
                    ncDiagnosticProgress?.ConfigurationErrorFmt(
                        pieceSituation,
                        ConstName.SUBPROGRAM_FILE_ABSOULTE_PRIORITY_NONE_ERROR,
                        $"`{operatorKey}` に指定された番号 {programNo} のSub Programがみつかりませんでした。規定フォルダ:{factory?.InternalFolder} 規定拡張子:({MacroFileResolver.Extension}) を確認して下さい。");
                }
                else if (useExternalMode)
                {
                    ncDiagnosticProgress?.ConfigurationErrorFmt(
                        pieceSituation,
                        ConstName.SUBPROGRAM_EXT_ABSOULTE_PRIORITY_NONE_ERROR,
                        $"`{operatorKey}` に指定された番号 {programNo} のMacroファイルがみつかりませんでした(Macro(-) File Priority モード)。規定フォルダ:{factory?.ExternalFolder} 規定拡張子:({MacroFileResolver.Extension}) を確認して下さい。");
                }
                else
                {
                    ncDiagnosticProgress?.ConfigurationErrorFmt(
                        pieceSituation,
                        ConstName.SUBPROGRAM_FILE_ABSOULTE_PREFER_BUT_EXT_FIRST_NONE_ERROR,
                        $"`{operatorKey}` に指定された番号 {programNo} のMacroファイルが規定フォルダ:{factory?.InternalFolder} 規定拡張子:({MacroFileResolver.Extension})にみつからず、規定フォルダ:{factory?.ExternalFolder} 規定拡張子:({MacroFileResolver.Extension})にもみつかりませんでした。");
                }

                RemoveOperatorCalleeIndex(root, currentJson, operatorKey);
                SetOperatorMarker(currentJson, operatorKey, programNo);
                return;
            }

            var pairFile = resolved.Value;

            var segmenter = ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;
            // Without a segmenter the sub-program file cannot be split into pieces, so the call is
            // marked not executed.
            if (segmenter is null)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(
                    pieceSituation,
                    ConstName.SEGMENTER_DEPENDENCY_NOT_FOUND_ERROR,
                    $"{CommonSchema.Segmenter} 宣言子 {SystemSentenceNames.DEPENDENCY}が定義されてません。{operatorKey} {programNo} 番のSub Programの読み込みが出来ません。");
                RemoveOperatorCalleeIndex(root, currentJson, operatorKey);
                SetOperatorMarker(currentJson, operatorKey, programNo);
                return;
            }

            var layers = ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
            // Layer 0 is where the sub-program walker is inserted, so an empty layer list ends the
            // call here.
            if (layers is null || layers.Count == 0)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(
                    pieceSituation,
                    ConstName.SYNTAXPIECE_LAYER_DEPENDENCY_NOT_FOUND_ERROR,
                    $"{CommonSchema.SyntaxPieceLayer} 宣言子 {SystemSentenceNames.DEPENDENCY}が定義されてません。{operatorKey} {programNo} 番のSub Programの読み込みが出来ません。");
                RemoveOperatorCalleeIndex(root, currentJson, operatorKey);
                SetOperatorMarker(currentJson, operatorKey, programNo);
                return;
            }

            // Optional here; when it is null, every read of the file uses file index 0.
            var fileIndexCounter = ncDependencyList?.OfType<FileIndexCounterDependency>().FirstOrDefault();

            // Built once; every generated piece gets its own deep clone, and so does the calling
            // piece.
            var innerCalleeInfoJson = new JsonObject
            {
                [ConstName.CALL_WORD] = operatorKey,
                [SystemWordNames.PROGRAM_NO] = programNo.Value,
                [SystemWordNames.CALLED_TIMES] = calledTimes,
                [ConstName.SOURCE_FILE_NAME] = pairFile.FileName,
            };

            // The pushed stack adds the caller's file path, so pieces inside the sub-program see a
            // depth one greater than the caller.
            var callStackNode = CallStackUtil.BuildPushedCallStack(currentJson, pieceSituation.Sentence?.FilePath);

            // New sentence indexes continue after the last piece currently in layer 0, so they do
            // not collide with indexes already issued.
            layers[0].PrependSource(
                CreateSubProgramPieces(
                    pieceSituation, pairFile, calledTimes, innerCalleeInfoJson,
                    callStackNode, fileIndexCounter, segmenter, ncDependencyList,
                    layers[0].Last!.Value.SentenceIndex + 1, ncDiagnosticProgress,
                    CancellationTokenDependency.TokenOf(ncDependencyList)));

            // The operator is removed only after the walker has been queued, on the success path
            // as well.
            RemoveOperatorCalleeIndex(root, currentJson, operatorKey);

            // Cloned because a System.Text.Json node can belong to only one parent, and the
            // original is captured by the walker closure.
            currentJson[ConstName.CALLEE_INFO] = innerCalleeInfoJson.DeepClone() as JsonObject;
        }

        /// <summary>
        /// Removes the operator from the flag array and as a key, then drops any objects left empty
        /// so no empty shells remain in the piece JSON.
        /// </summary>
        private static void RemoveOperatorCalleeIndex(JsonObject root, JsonObject currentJson, string operatorKey)
        {
            SoftNcUtil.RemoveFlagFromArray(root, operatorKey);
            root.Remove(operatorKey);
            SoftNcUtil.PruneEmptyEntries(currentJson);
        }

        /// <summary>
        /// Replaces any existing CALLEE_INFO. Program number is included only when known, and
        /// NOT_EXECUTED is always true.
        /// </summary>
        private static void SetOperatorMarker(JsonObject currentJson, string operatorKey, int? programNo)
        {
            var calleeInfo = new JsonObject
            {
                [ConstName.CALL_WORD] = operatorKey,
            };
            if (programNo.HasValue)
            {
                calleeInfo[SystemWordNames.PROGRAM_NO] = programNo.Value;
            }
            calleeInfo[ConstName.NOT_EXECUTED] = true;

            currentJson[ConstName.CALLEE_INFO] = calleeInfo;
        }

        /// <summary>
        /// The walker runs calledTimes passes, and the lambda re-reads and re-segments the file on
        /// every pass. For example, a called-times value of 3 reads the file three times, each pass
        /// with a newly allocated file index.
        /// </summary>
        private static SyntaxPieceWalker CreateSubProgramPieces(
            SyntaxPiece pieceSituation, MacroFileResolver.ResolvedFile pairFile,
            int calledTimes, JsonObject innerCalleeInfoJson, JsonObject callStackJson,
            FileIndexCounterDependency fileIndexCounter,
            ISegmenter segmenter, List<INcDependency>? ncDependencyList,
            int sentenceIndexStart, NcDiagnosticProgress? diag, System.Threading.CancellationToken cancellationToken)
        {
            return new SyntaxPieceWalker(
                calledTimes,
                pieceSituation,
                (idx) =>
                {
                    // With no counter, every pass uses index 0.
                    int fileIndex = fileIndexCounter?.Allocate() ?? 0;
                    // The absolute path is passed through the current path policy for read access
                    // before the lines are read.
                    var subPieces = SoftNcRunner.SegmentSyntaxPieces(
                        segmenter,
                        ncDependencyList,
                        MacroFileResolver.ReadLines(fileIndex, PathPolicy.Current.Resolve(null, pairFile.AbsPath, PathAccess.Read), pairFile.RelPath),
                        sentenceIndexStart,
                        diag,
                        cancellationToken);

                    return new SyntaxPieceWalker.ScopeBinding(
                        subPieces,
                        (sp, _) =>
                        {
                            // Each bound piece gets its own clones of the callee info and the
                            // pushed call stack.
                            sp.JsonObject[ConstName.CALLEE_INFO] = innerCalleeInfoJson.DeepClone() as JsonObject;
                            if (callStackJson is not null)
                            {
                                sp.JsonObject[CallStackUtil.CallStackKey] = callStackJson.DeepClone() as JsonObject;
                            }
                            // The closure captures sentenceIndexStart, and each bound piece
                            // advances it by one, so a later pass starts from the advanced value.
                            // For example, starting at 100, a first pass that binds 10 pieces
                            // leaves 110.
                            sentenceIndexStart++;
                        });
                },
                cancellationToken);
        }
    }
    /// <summary>
    /// Handles the sub-program return code. It ends the current sub-program pass, or resumes the
    /// caller file at a labelled line.
    /// </summary>
    public class SubProgramReturnSyntax : ISituNcSyntax
    {
        /// <summary>
        /// Built from a localized table entry followed by "99"; the result is used both as a JSON
        /// key and as a flag value.
        /// </summary>
        internal static string SubProgramReturnCode => App.Localization.StringTable.CachedText315() + "99";

        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            // Unlike the call syntax, the generator passes the base directory and progress so the
            // probe syntaxes can be loaded.
            factory.Generators.TryAdd(XName, static (src, baseDir, relFile, progress, _) => new SubProgramReturnSyntax(src, baseDir, progress));
        }

        public static string XName => XmlConstNames.SubProgramReturnSyntax;

        /// <summary>
        /// Syntaxes applied to the caller file's lines while scanning for the return label.
        /// </summary>
        private List<ISituNcSyntax>? labelProbeSyntaxes;

        /// <summary>
        /// M99 で scan する下層行（呼び出し元の戻り行）の Syntax 群。
        /// 既定は QuoteCommentSyntax と HeadIndexSyntax の 2 つ。
        /// </summary>
        public List<ISituNcSyntax>? LabelProbeSyntaxes
        {
            get { return this.labelProbeSyntaxes; }
            set { this.labelProbeSyntaxes = value; }
        }

        public SubProgramReturnSyntax()
        {
            this.labelProbeSyntaxes = [new QuoteCommentSyntax(), new HeadIndexSyntax(SystemSentenceNames.HEAD_SENTENCE_LABEL_PROBE)];
        }

        public SubProgramReturnSyntax(XElement? src, string baseDirectory, IProgress<IMessage>? progress)
        {
            // Defaults are set before the null check, so a null source keeps them.
            this.labelProbeSyntaxes = [new QuoteCommentSyntax(), new HeadIndexSyntax(SystemSentenceNames.HEAD_SENTENCE_LABEL_PROBE)];
            if (src is null)
            {
                return;
            }

            var probeElm = src.Element(ConstName.LabelProbeSyntaxes);
            if (probeElm is not null)
            {
                // Replaces the defaults only when the element exists; entries that cannot be
                // loaded are skipped, and an empty element gives an empty list.
                this.labelProbeSyntaxes = XFactory.GenListSkippingUnloadable<ISituNcSyntax>(
                    probeElm.Elements(),
                    baseDirectory,
                    progress,
                    exhibitionOnly: true);
            }
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Null syntaxes produce null content, which XElement ignores.
            return new(
                XName,
                [
                    new XElement(
                        ConstName.LabelProbeSyntaxes,
                        this.labelProbeSyntaxes?.Select(syntax => syntax?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))),
                ]);
        }

        public string Name
        {
            get { return XName; }
        }

        /// <summary>
        /// callerFile(callFile): 戻り行の探査対象。M98 / M198の処理を呼び出し元に戻す実行文を見つけて
        /// その後の処理を続行する。
        /// </summary>
        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList,
            NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var currentJson = syntaxPieceNode.Value.JsonObject;

            // M99が親ブロックに含まれないケースも存在する。そのようなブロックは扱わない。
            var root = SoftNcUtil.GetNestedObject(currentJson);
            // The return code can appear only as a flag in an array instead of as an object. It is
            // then treated as an empty object with no program number.
            var m99Exec = root?[SubProgramReturnCode] as JsonObject;
            if (m99Exec is null)
            {
                if (root is null || !SoftNcUtil.HasFlagInArray(root, SubProgramReturnCode))
                {
                    return;
                }

                m99Exec = new JsonObject();
            }

            SyntaxPiece pieceSituation = syntaxPieceNode.Value;

            // The parsed program number is the label of the caller line to return to.
            var programNo = SoftNcUtil.GetParsedInt(m99Exec, SystemWordNames.PROGRAM_NO, pieceSituation, ncDiagnosticProgress);

            // M99 を消す(flag 配列からも除去)
            SoftNcUtil.RemoveFlagFromArray(root, SubProgramReturnCode);
            // Removal and pruning happen before any early return, so the return code never
            // survives this step.
            root.Remove(SubProgramReturnCode);
            SoftNcUtil.PruneEmptyEntries(currentJson);
            var marker = new JsonObject
            {
                [ConstName.CALL_WORD] = SubProgramReturnCode,
            };
            if (programNo.HasValue)
            {
                marker[SystemWordNames.PROGRAM_NO] = programNo.Value;
            }
            // Recorded before the outcome is known; RETURN_LABEL is added to this same object only
            // on success.
            currentJson[ConstName.CALLER_INFO_NOT_EXECUTED] = marker;

            // Must be read before popping, because the popped stack no longer holds the top
            // caller.
            var calleeCallerInfo = CallStackUtil.GetTopCallerFilePath(currentJson);
            var poppedCallStack = CallStackUtil.BuildPoppedCallStack(currentJson);
            // When popping yields null, the existing stack is left unchanged.
            if (poppedCallStack is not null)
            {
                currentJson[CallStackUtil.CallStackKey] = poppedCallStack;
            }

            var walker = SyntaxPieceWalker.FindWalker(pieceSituation);
            // With no label, the sub-program pass is skipped and execution continues in whatever
            // follows it.
            if (programNo.HasValue is false) // 戻り行番号が指定されなかったらreturn
            {
                walker?.RequestSkip();
                return;
            }

            if (calleeCallerInfo is null) // 戻る場所を探すのにcallerFileが指定されなかったらreturn
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(
                    pieceSituation,
                    ConstName.SOURCE_FILE_NOT_SPECIFIED_ERROR,
                    $"`{SubProgramReturnCode}`を実行したサブプログラムの呼び出し元が決まらないため中断します");
                walker?.RequestSkip();
                return;
            }

            string baseDirectory = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
            if (LabelScanUtil.TryResolveSourcePath(ncDependencyList, calleeCallerInfo, baseDirectory, pieceSituation, ncDiagnosticProgress, out string callerFile) is false)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(
                    pieceSituation,
                    ConstName.CALLERFILE_NOT_EXITST_ERROR,
                    $"戻り値として指定された行位置 N{programNo} のあるコールファイル({calleeCallerInfo})は `{SystemSentenceNames.PROBE_DIRECTOR_ATTR__MAIN_PROJECT_FOLDER}` : {baseDirectory}から見つかりませんでした。");
                walker?.RequestSkip();
                return;
            }

            var segmenter = ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;

            var layers = ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;

            var fileIndexCounter = ncDependencyList?.OfType<FileIndexCounterDependency>().FirstOrDefault();

            if (segmenter is null || layers is null || layers.Count == 0 || fileIndexCounter is null)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(
                    pieceSituation,
                    ConstName.BASIC_NC_DEPENDENCY_NOT_FOUND_ERROR,
                    $"{CommonSchema.Segmenter}, {CommonSchema.SyntaxPieceLayer}, {SystemSentenceNames.FileIndexCounter} の宣言子 {SystemSentenceNames.DEPENDENCY}が定義されてません。M99:戻り先読み込みが出来ません。");
                walker?.RequestSkip();
                return;
            }

            // The parent walker is kept only when the current walker's owner piece belongs to that
            // same parent walker.
            var parentWalker = walker?.Parent;
            if (parentWalker is not null && !ReferenceEquals(SyntaxPieceWalker.FindWalker(walker!.Owner), parentWalker))
            {
                parentWalker = null;
            }

            // Counts jumps per (caller file, label) pair. With a parent walker, the parent
            // supplies the count; otherwise the shared dictionary is incremented, so the first
            // return to N100 counts 1 and the second counts 2. StopsJump decides whether that
            // count is over the limit.
            var gotoIteration = ncDependencyList?.OfType<FanucGotoIterationDependency>().FirstOrDefault();
            if (gotoIteration is not null)
            {
                var target = (calleeCallerInfo, programNo.Value);
                int count;
                if (parentWalker is not null)
                {
                    count = parentWalker.NextIndex(calleeCallerInfo, programNo.Value);
                }
                else
                {
                    gotoIteration.CountByTarget.TryGetValue(target, out count);
                    count++;
                    gotoIteration.CountByTarget[target] = count;
                }

                if (gotoIteration.StopsJump(target, count))
                {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(
                        pieceSituation,
                        ConstName.RETURN_ITERATION_LIMIT_WARNING,
                        $"`{SubProgramReturnCode}` による戻り先 N{programNo.Value} ({calleeCallerInfo}) への移動が上限 {gotoIteration.MaxIterationsPerTarget} 回に達したため中断します。");
                    walker?.RequestSkip();
                    return;
                }
            }

            // A fresh file index is allocated for the re-read caller file.
            int fileIndex = fileIndexCounter.Allocate();
            // Segments the caller file again, skipping pieces until the label line. The result is
            // null when the label is not found.
            var returnPieces = LabelScanUtil.SegmentAndSkipUntilLabel(
                segmenter, ncDependencyList, callerFile, calleeCallerInfo, fileIndex,
                layers[0].Last!.Value.SentenceIndex + 1, programNo.Value, LabelProbeSyntaxes, ncDiagnosticProgress);
            if (returnPieces is null)
            {
                ncDiagnosticProgress?.UnsupportedErrorFmt(
                    pieceSituation,
                    ConstName.RETURN_LABEL_NOT_FOUND_ERROR,
                    $"`{SubProgramReturnCode}` の戻り先 N{programNo.Value} が呼び出し元({calleeCallerInfo})に見つかりませんでした。");
                walker?.RequestSkip();
                return;
            }

            // Under a parent walker, the current walker stops and the parent continues with the
            // returned pieces. Otherwise layer 0's source is replaced outright.
            if (parentWalker is not null)
            {
                walker!.RequestStop();
                parentWalker.SetPieces(returnPieces);
            }
            else
            {
                layers[0].ReplaceSource(returnPieces);
            }

            // The marker is already attached to currentJson, so adding the label here updates the
            // piece JSON directly.
            marker[ConstName.RETURN_LABEL] = programNo.Value;
        }
    }
}
