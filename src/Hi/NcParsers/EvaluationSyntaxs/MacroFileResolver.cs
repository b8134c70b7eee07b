/*
 * Finds a macro or subprogram file by expanding filename patterns with a number or a name, and
 * returns the first candidate that resolves and exists under the chosen folder. The public and
 * internal overloads all call one private Resolve; they differ only in the patterns used and in
 * whether a message sink receives path refusals. Every path goes through PathPolicy.Current with
 * read access, and the returned AbsPath is what ReadLines later reads through the same policy.
 */
using App.Localization;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.NcParsers.Dependencys;
using System;
using System.Collections.Generic;
using System.IO;

namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>
    /// 巨集／副程式檔案定位 — 以檔號或名稱套用檔名模式，在 folder（相對於 baseDirectory）
    /// 或 baseDirectory 底下尋找第一個存在的檔案；路徑經 <see cref="PathPolicy"/> 判讀，
    /// 被拒絕時可透過訊息接收端報告。
    /// </summary>
    public static class MacroFileResolver
    {
        /// <summary>檔名模式，依序嘗試（模式順序＝優先順序），以 <see cref="string.Format(string, object)"/> 套用檔號或名稱。</summary>
        public static readonly string[] FilenamePatterns =
        [
            StringTable.GN(),
            StringTable.Gn(),
            StringTable.GO(),
            StringTable.Go(),
            StringTable.GP(),
            StringTable.Gp(),
        ];

        /// <summary>檔名模式的列表文字（訊息用）。</summary>
        public static string Extension => string.Join(", ", FilenamePatterns);

        /// <summary>
        /// 依檔號以 <see cref="FilenamePatterns"/> 定位檔案；找不到時回傳 null。
        /// </summary>
        public static ResolvedFile? Resolve(string folder, int p, string baseDirectory) => Resolve(folder, p, baseDirectory, FilenamePatterns, null);

        /// <summary>
        /// Same search as the public number overload, except that PathPolicy refusals are reported
        /// to messageSink.
        /// </summary>
        internal static ResolvedFile? ResolveWithProgress(string folder, int p, string baseDirectory, IProgress<IMessage>? messageSink) => Resolve(folder, p, baseDirectory, FilenamePatterns, messageSink);

        /// <summary>
        /// 依名稱（可含相對子目錄）與指定模式定位檔案：folder 為空時在 baseDirectory 底下尋找，
        /// 否則在相對於 baseDirectory 解析的 folder 底下尋找；模式展開後第一個實際存在者即為判讀結果。
        /// </summary>
        public static ResolvedFile? Resolve(string folder, string name, string baseDirectory, IEnumerable<string> patterns) => Resolve(folder, (object)name, baseDirectory, patterns, null);

        /// <summary>
        /// Passes the name as the object probe, so string.Format inserts it into each pattern just
        /// as it does a number.
        /// </summary>
        internal static ResolvedFile? ResolveWithPatterns(string folder, string name, string baseDirectory, IEnumerable<string> patterns, IProgress<IMessage>? messageSink) => Resolve(folder, (object)name, baseDirectory, patterns, messageSink);

        private static ResolvedFile? Resolve(string folder, object probe, string baseDirectory, IEnumerable<string> patterns, IProgress<IMessage>? messageSink)
        {
            // Gives up when there is nothing to resolve against. A rooted folder needs no
            // baseDirectory, but an empty or relative folder does.
            if (!(!string.IsNullOrEmpty(folder) && Path.IsPathRooted(folder)) && string.IsNullOrEmpty(baseDirectory)) return null; // 無法解析父目錄
            var pathPolicy = PathPolicy.Current;
            // An empty folder searches baseDirectory itself; otherwise folder is resolved against
            // baseDirectory.
            var folderAbs = string.IsNullOrEmpty(folder)
                ? (pathPolicy.TryResolve(null, baseDirectory, PathAccess.Read, messageSink, out var resolvedBase) ? resolvedBase : null)
                : (pathPolicy.TryResolve(baseDirectory, folder, PathAccess.Read, messageSink, out var resolvedFolder) ? resolvedFolder : null);
            if (folderAbs == null) return null; // refusal 已透過 messageSink 報告
            if (!Directory.Exists(folderAbs)) return null;
            foreach (var pattern in patterns)
            {
                // A name probe that contains directories can produce a candidate that is a path
                // rather than a plain file name.
                var fileName = string.Format(pattern, probe);
                bool isPlainFileName = string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal);
                // A plain candidate is checked on disk before policy resolution, so missing plain
                // candidates are skipped quietly and never produce refusal messages. Candidates
                // that include directories go to the policy first.
                if (isPlainFileName && !File.Exists(Path.Combine(folderAbs, fileName))) continue;
                if (!pathPolicy.TryResolve(folderAbs, fileName, PathAccess.Read, out var absPath, out var refusal))
                {
                    if (messageSink != null)
                    {
                        var reportName = fileName;
                        // When the probe name carries directories, the report may name the raw
                        // name instead of the expanded candidate, so the message points at the
                        // part the policy rejected.
                        if (probe is string rawName && !string.Equals(Path.GetFileName(rawName), rawName, StringComparison.Ordinal))
                        {
                            bool useRawName = true;
                            if (!string.Equals(rawName, fileName, StringComparison.Ordinal))
                            {
                                // If the raw name resolves, the refusal belongs to this
                                // candidate's expansion, so the candidate name is reported.
                                if (pathPolicy.TryResolve(folderAbs, rawName, PathAccess.Read, out _, out var rawRefusal))
                                {
                                    // raw path succeeded; fileName is candidate-specific refusal.
                                    useRawName = false;
                                }
                                else if (rawRefusal != refusal)
                                {
                                    useRawName = false;
                                    // With differing refusals, the raw name is reported only if
                                    // the candidate extends it and the raw name's parent is
                                    // refused for the same reason. For example, if candidate sub/p
                                    // plus a pattern suffix is refused like sub, then sub/p is
                                    // reported.
                                    if (fileName.StartsWith(rawName, StringComparison.Ordinal))
                                    {
                                        var rawParent = Path.GetDirectoryName(rawName);
                                        useRawName = rawParent != null && rawParent.Length > 0 && !pathPolicy.TryResolve(folderAbs, rawParent, PathAccess.Read, out _, out var parentRefusal) && parentRefusal == refusal;
                                    }
                                }
                            }
                            if (useRawName) reportName = rawName;
                        }
                        // A relative report name is joined to the resolved folder so the message
                        // carries a full path.
                        PathRefusalUtil.ReportPathRefusal(messageSink, refusal, Path.IsPathRooted(reportName) ? reportName : PathUtil.Combine(folderAbs, reportName));
                        messageSink = null; // candidate extension probe is diagnostic only; keep the first concrete refusal.
                    }
                    // A refused candidate does not end the search, and later patterns may still
                    // resolve.
                    continue;
                }
                if (!isPlainFileName && !File.Exists(absPath)) continue; // 檔系統可能在判讀與檢查之間改變
                // RelPath keeps the caller's folder form, or baseDirectory when folder is empty,
                // joined with the expanded name. AbsPath is the policy-resolved path.
                var relPath = Path.Combine(string.IsNullOrEmpty(folder) ? baseDirectory : folder, fileName);
                return new ResolvedFile(FileName: fileName, RelPath: relPath, AbsPath: absPath);
            }
            // Returns null when no pattern yields an existing, permitted file. Only the first
            // refusal was reported.
            return null;
        }

        /// <summary>判讀結果：<paramref name="FileName"/> 是模式展開後的檔名；
        /// <paramref name="RelPath"/> 是相對於 folder（或 baseDirectory）的 path；
        /// <paramref name="AbsPath"/> 是經判讀的絕對 path（後續直接讀檔用）。</summary>
        public readonly record struct ResolvedFile(string FileName, string RelPath, string AbsPath);

        /// <summary>
        /// 經 <see cref="PathPolicy.ReadLinesConfirmed"/> 讀取 <paramref name="absPath"/> 的檔案行；
        /// 每行攜帶 <paramref name="fileIndex"/>、<paramref name="labelPath"/> 與自 0 起算的行序。
        /// </summary>
        public static IEnumerable<Hi.Common.FileLines.IndexedFileLine> ReadLines(int fileIndex, string? absPath, string? labelPath)
        {
            int lineIndex = 0;
            // The file is read only when the sequence is enumerated, and each enumeration counts
            // lines from 0 again.
            foreach (var line in PathPolicy.Current.ReadLinesConfirmed(absPath))
            {
                yield return new Hi.Common.FileLines.IndexedFileLine(fileIndex, labelPath, lineIndex++, line);
            }
        }
    }
}
