/*
 * Expands a FANUC G65/G66 macro call into the syntax pieces of the macro file and stamps each
 * piece with the call's context. The public BuildInlinedPieces overloads forward to
 * CreatePieceSource, which gives SyntaxPieceWalker a factory that reads and segments the macro
 * file. For each piece, that factory writes a cloned call record, the macro frame index, the
 * local-variable patch and, when given, a cloned call stack. BuildLocalBindings turns call
 * arguments into r-numbered double bindings, and ReportUnevaluatedArgs reports the mapped
 * arguments it could not evaluate. ApplyLocalBindings and CopyLocalScopePatch store those bindings
 * under CallStk.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using App.Motion;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs;

/// <summary>
/// FANUC G65/G66 macro 呼叫的「內聯拼合」工具：
/// <see cref="BuildInlinedPieces(MacroFileResolver.ResolvedFile, int, IReadOnlyDictionary{string, double}, JsonObject, JsonObject, FileIndexCounterDependency, ISegmenter, List{INcDependency}, int, NcDiagnosticProgress, CancellationToken)"/>
/// 把 macro 檔的內容拼成 syntax piece 序列；<see cref="BuildLocalBindings"/> 組 r1～r33 區域變數綁定。
/// </summary>
public static class MacroInlineUtil
{
    /// <summary>
    /// 以預設的 <see cref="CancellationToken"/> 展開 macro 檔。
    /// </summary>
    public static IEnumerable<SyntaxPiece> BuildInlinedPieces(
        MacroFileResolver.ResolvedFile resolvedFile,
        int l,
        IReadOnlyDictionary<string, double> bindings,
        JsonObject callRecord,
        JsonObject pushedCallStack,
        FileIndexCounterDependency counterDep,
        ISegmenter segmenter,
        List<INcDependency> ncDependencyList,
        int sentenceIndexBegin,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        // Passing default gives a token that is never canceled, so this overload cannot be stopped
        // early.
        return BuildInlinedPieces(
            resolvedFile,
            l,
            bindings,
            callRecord,
            pushedCallStack,
            counterDep,
            segmenter,
            ncDependencyList,
            sentenceIndexBegin,
            ncDiagnosticProgress,
            default);
    }

    /// <summary>
    /// 逐一展開 macro 檔的 syntax pieces；每個 piece 會寫入 call record、
    /// <c>pushedCallStack</c> 與 <c>MacroFrame</c>（macro 檔的檔案索引）。
    /// </summary>
    public static IEnumerable<SyntaxPiece> BuildInlinedPieces(
        MacroFileResolver.ResolvedFile resolvedFile,
        int l,
        IReadOnlyDictionary<string, double> bindings,
        JsonObject callRecord,
        JsonObject pushedCallStack,
        FileIndexCounterDependency counterDep,
        ISegmenter segmenter,
        List<INcDependency> ncDependencyList,
        int sentenceIndexBegin,
        NcDiagnosticProgress ncDiagnosticProgress,
        CancellationToken cancellationToken)
    {
        // Because this method is an iterator, nothing here runs, including building the walker,
        // until the caller starts enumerating, so any failure surfaces then rather than at the
        // call.
        foreach (SyntaxPiece piece in CreatePieceSource(
            null,
            resolvedFile,
            l,
            bindings,
            callRecord,
            pushedCallStack,
            counterDep,
            segmenter,
            ncDependencyList,
            sentenceIndexBegin,
            ncDiagnosticProgress,
            cancellationToken))
        {
            yield return piece;
        }
    }

    internal static SyntaxPieceWalker CreatePieceSource(
        SyntaxPiece parentPiece,
        MacroFileResolver.ResolvedFile resolvedFile,
        int l,
        IReadOnlyDictionary<string, double> bindings,
        JsonObject callRecord,
        JsonObject pushedCallStack,
        FileIndexCounterDependency counterDep,
        ISegmenter segmenter,
        List<INcDependency> ncDependencyList,
        int sentenceIndex,
        NcDiagnosticProgress ncDiagnosticProgress,
        CancellationToken cancellationToken)
    {
        return new SyntaxPieceWalker(
            l,
            parentPiece,
            _ =>
            {
                // Without a counter dependency the index falls back to 0; otherwise each run of
                // this factory takes a new index from the counter.
                int fileIndex = counterDep?.Allocate() ?? 0;
                return new SyntaxPieceWalker.ScopeBinding(
                    SoftNcRunner.SegmentSyntaxPieces(
                        segmenter,
                        ncDependencyList,
                        MacroFileResolver.ReadLines(
                            fileIndex,
                            Hi.Common.PathUtils.PathPolicy.Current.Resolve(null, resolvedFile.AbsPath),
                            resolvedFile.RelPath),
                        sentenceIndex,
                        ncDiagnosticProgress,
                        cancellationToken),
                    (inner, target) =>
                    {
                        // Each piece gets its own deep clone because a System.Text.Json node can
                        // have only one parent; reusing callRecord would throw on the second piece
                        // and let edits on one piece show up in others.
                        inner.JsonObject[NcKeywords.CallRcd] = (JsonObject)callRecord.DeepClone();
                        MacroFrame.Set(inner.JsonObject, fileIndex);
                        // With no target piece the patch is built from this call's bindings. With
                        // a target, the target's LocalScopePatch is copied instead, and if the
                        // target has none, the inner piece gets no patch.
                        if (target is null)
                        {
                            ApplyLocalBindings(inner.JsonObject, bindings);
                        }
                        else
                        {
                            CopyLocalScopePatch(target.JsonObject, inner.JsonObject);
                        }

                        if (pushedCallStack is not null)
                        {
                            // This is cloned for the same single-parent reason as the call record;
                            // when pushedCallStack is null the key is left untouched.
                            inner.JsonObject[NcKeywords.CallStkIncluded] = (JsonObject)pushedCallStack.DeepClone();
                        }

                        sentenceIndex++;
                    });
            },
            cancellationToken);
    }

    /// <summary>
    /// 把 <paramref name="source"/> 的 <c>CallStk</c> 區域綁定補丁複製到 <paramref name="target"/>。
    /// </summary>
    private static void CopyLocalScopePatch(JsonObject source, JsonObject target)
    {
        // The null-conditional chain sends a null source, a missing CallStk and a non-object patch
        // to the early return.
        JsonObject sourcePatch = source?[NcKeywords.CallStk]?[BgCtrl.LocalScopePatch] as JsonObject;
        if (sourcePatch is null || sourcePatch.Count == 0)
        {
            return;
        }

        // The as cast also yields null when CallStk exists but is not an object, so such a value
        // is replaced by a new object.
        JsonObject targetCallStk = target[NcKeywords.CallStk] as JsonObject;
        if (targetCallStk is null)
        {
            targetCallStk = new JsonObject();
            target[NcKeywords.CallStk] = targetCallStk;
        }

        // Any existing patch on the target is overwritten as a whole, not merged. The clone leaves
        // the source's patch attached to the source.
        targetCallStk[BgCtrl.LocalScopePatch] = sourcePatch.DeepClone();
    }

    /// <summary>
    /// 組 per-call 的 r1～r33 綁定表（G65/G66）。只綁定可求值的 operand；綁定值為 host 純值（double）。
    /// </summary>
    public static Dictionary<string, double> BuildLocalBindings(JsonObject args)
    {
        Dictionary<string, double> bindings = new();
        if (args is null)
        {
            return bindings;
        }

        // Keys the argument map does not know are ignored, and values GetDouble cannot turn into a
        // number are dropped silently here. Example: a key mapped to 5 with value 2.5 yields r5 =
        // 2.5. If two keys map to the same number, the later one in iteration order wins.
        foreach (KeyValuePair<string, JsonNode> kv in args)
        {
            if (!FanucMacroArgumentMap.Map.TryGetValue(kv.Key, out int n))
            {
                continue;
            }

            double? val = kv.Value is null ? null : Hi.Common.JsonUtil.GetDouble(kv.Value);
            if (val is not null)
            {
                bindings[$"r{n}"] = val.Value;
            }
        }

        return bindings;
    }

    /// <summary>
    /// 對無法求值的 numeric 參數 emit unsupported 診斷。bindings 本身只保留可求值的綁定。
    /// </summary>
    public static void ReportUnevaluatedArgs(
        JsonObject args,
        string term,
        ISentenceCarrier sentenceCarrier,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        if (args is null || ncDiagnosticProgress is null)
        {
            return;
        }

        foreach (KeyValuePair<string, JsonNode> kv in args)
        {
            // Only mapped, non-null arguments whose value fails numeric conversion reach the
            // diagnostic; these are the arguments BuildLocalBindings dropped apart from null ones.
            if (!FanucMacroArgumentMap.Map.TryGetValue(kv.Key, out int r)
                || kv.Value is null
                || Hi.Common.JsonUtil.GetDouble(kv.Value) is not null)
            {
                continue;
            }

            // A string value is shown as it is; any other node falls back to its JSON text, and
            // the result is trimmed before formatting.
            string raw = kv.Value is JsonValue jv && jv.TryGetValue(out string s) ? s : kv.Value.ToString();
            ncDiagnosticProgress.UnsupportedErrorFmt(
                sentenceCarrier,
                Hi.NcParsers.Dependencys.SystemWired.BgCtrl.XName,
                FormattableStringFactory.Create(
                    "{0} is not evaluated macro call форма：argument \"{1}\" (→#{3}) numeric value \"{2}\" could not be evaluated and keeps the loader initial value 0.0。 (try-10 supported.)",
                    term,
                    kv.Key,
                    raw?.Trim(),
                    r),
                (object)null);
        }
    }

    /// <summary>把綁定寫入 piece 的 <c>CallStk</c> 下的 <c>LocalScopePatch</c>。</summary>
    public static void ApplyLocalBindings(
        JsonObject json,
        IReadOnlyDictionary<string, double> bindings)
    {
        // Returning early means a call without bindings never creates a CallStk object on the
        // piece.
        if (bindings is null || bindings.Count == 0)
        {
            return;
        }

        // A missing or non-object CallStk is replaced with a new object; other entries of an
        // existing CallStk object are kept.
        if (json[NcKeywords.CallStk] is not JsonObject callStk)
        {
            callStk = new JsonObject();
            json[NcKeywords.CallStk] = callStk;
        }

        JsonObject patch = new();
        foreach (KeyValuePair<string, double> kv in bindings)
        {
            patch[kv.Key] = kv.Value;
        }

        // The new patch replaces any previous LocalScopePatch rather than merging with it.
        callStk[BgCtrl.LocalScopePatch] = patch;
    }
}
