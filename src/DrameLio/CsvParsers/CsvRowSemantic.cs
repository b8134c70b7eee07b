/*
 * Turns one parsed CSV row into a sequence of machine acts. The row's token object is copied into
 * a dictionary, and the configuration comes from the first CsvRunnerConfig dependency or a default
 * instance. Recognised keys (scripts, duration, actual time, tool, feedrate, spindle, machine
 * coordinates) are turned into dedicated acts and, except for the script keys, removed. Whatever
 * is left is emitted as one data act. Duration and the motion start point both come from walking
 * back through earlier syntax pieces, so each row's result depends on the rows before it.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio.Acts;
using DrameLio.Xyzabc;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using DVec3d = Hi.Geom.dvec3d_t;

namespace DrameLio.CsvParsers
{
    public class CsvRowSemantic : INcSemantic, IMakeXmlSource
    {
        public static void Reg(XFactory factory = null)
        {
            if (factory == null) factory = XFactory.Default;
            // TryAdd leaves any generator already registered under this name in place, and the
            // generator ignores all of its arguments.
            factory.Generators.TryAdd(XName, (f, g, h, i, j) => new CsvRowSemantic());
        }

        public static string XName => Byte4preamble.XN;

        public System.Xml.Linq.XElement MakeXmlSource(
            string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // The XML source holds only the element name, which is all the factory generator needs
            // to rebuild an instance.
            return new System.Xml.Linq.XElement(XName);
        }

        public string DisplayName => XName;

        public IEnumerable<IAct> Resolve(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> dependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            // --- 1. 데이터 추출 ---
            var csvObj = syntaxPieceNode.Value.JsonObject;
            // A row without a token object yields no acts at all.
            if (!(csvObj[Byte4preamble.Tkn]?.AsObject() is JsonObject tokens)) yield break;

            var cfg = dependencyList?.OfType<CsvRunnerConfig>()?.FirstOrDefault()
                ?? new CsvRunnerConfig();

            // Removals below act only on this copy, so ReadGaxxy can still read the coordinates
            // from the original tokens.
            var parsedDict = tokens.ToDictionary(kv => kv.Key, kv => kv.Value);

            // --- 2. 특수 키 사전 처리 (Script 및 Duration) ---
            // A. 줄 시작 스크립트
            if (parsedDict.TryGetValue(cfg.LineBeginCsScriptTag, out var scrNode))
            {
                // The begin-script key is read but not removed, so it also ends up in the data
                // act.
                var script = AsString(scrNode);
                if (!string.IsNullOrEmpty(script)) yield return new ActLineCsScript(script);
            }

            // B. Duration(체류 시간) 계산 (Snapshot 제외하고 우선 처리)
            var duration = TimeSpan.Zero;
            bool hasDuration = false;
            // The duration key is removed even when it does not parse; line feeds are stripped
            // first.
            if (parsedDict.Remove(cfg.DurationTag, out var durString))
            {
                if (TimeSpan.TryParse(AsString(durString)?.Replace(Byte4preamble.LineFeed, Byte4preamble.EmptyString)
                    , out duration)) hasDuration = true;
            }

            // C. ActualTime 지연 계산용 처리
            if (parsedDict.Remove(cfg.ActualTimeTag, out var actNode) &&
               AsTimeSpan(AsString(actNode), out var actTimeSoFar))
            {
                // An explicit duration wins. Otherwise the duration is the difference from the
                // nearest earlier row with a readable actual time, e.g. 00:00:05 before and
                // 00:00:07 now gives 2 seconds, or zero when no such row exists.
                if (!hasDuration)
                {
                    var prevActTime = FetchJsonValueBack(syntaxPieceNode, cfg.ActualTimeTag);
                    duration = prevActTime.HasValue ? actTimeSoFar - prevActTime.Value : TimeSpan.Zero;
                }
                yield return new ActActualTime(actTimeSoFar);
            }

            // D. Tool & 이송속도 & 스핀들 처리
            if (parsedDict.Remove(cfg.ToolIdTag, out var toolNode) && AsDouble(toolNode, out var tId))
                yield return new ActToolingTeleport((int)tId);

            // The configured column holds mm/min, and the act takes mm/s.
            if (parsedDict.Remove(cfg.FeedrateTag_mmdmin, out var fNode) && AsDouble(fNode, out var fRate))
                yield return new ActFeedrate(MathUtil.Convert_mmdmin_To_mmds(fRate));

            bool hasDirection = false;
            if (parsedDict.Remove(cfg.SpindleDirectionTag, out var dNode))
            {
                if (AsString(dNode) is string dStr && Enum.TryParse<SpindleDirection>(dStr, true, out var dir))
                {
                    hasDirection = true;
                    yield return new ActSpindleDirection { SpindleDirection = dir };
                }
            }

            // A speed without a successfully parsed direction gets a CCW direction act emitted
            // before it.
            if (parsedDict.Remove(cfg.SpindleSpeedTag_rpm, out var sNode) && AsDouble(sNode, out var sVal))
            {
                if (!hasDirection)
                    yield return new ActSpindleDirection { SpindleDirection = SpindleDirection.CCW };
                yield return new ActSpindleSpeed { SpindleSpeed_rpm = sVal };
            }

            // E. 좌표축 스냅샷 및 최종 방출
            var b = ReadGaxxy(tokens, cfg.MachineCoordinatePrefix);
            // Removes the six coordinate keys, the prefix followed by X, Y, Z, A, B and C.
            for (int i = 0; i < 3; i++)
            {
                parsedDict.Remove($"{cfg.MachineCoordinatePrefix}{(char)('X' + i)}");
                parsedDict.Remove($"{cfg.MachineCoordinatePrefix}{(char)('A' + i)}");
            }

            // Uses the nearest earlier row that has a token object, even if that row lacks some
            // coordinates, which then stay NaN.
            var a = FetchGaxxyBack(syntaxPieceNode, cfg.MachineCoordinatePrefix);

            // Only a row with no earlier token row gets a step move; every other row moves
            // linearly from the previous snapshot.
            if (a == null)
            {
                yield return new ActMcXyzabcStep(b, duration);
            }
            else
            {
                // a가 Null이 아니면 무조건 Linear 모드
                var kin = dependencyList?.OfType<IMachineKinematics>().FirstOrDefault();
                // The kinematics is null when no IMachineKinematics dependency is present.
                yield return new ActMcXyzabcLinearContour(new SeqPair<DVec3d>(a.Value, b), duration, kin);
            }

            // F. 잔존 데이터(? 관련 등) 전체 처리
            yield return new ActData(
                parsedDict.ToDictionary(kv => kv.Key, kv =>
                    kv.Value == null ? null
                    : cfg.ParsingDictionary.TryGetValue(kv.Key, out var parser)
                    ? parser(AsString(kv.Value))
                    : (object)AsNode(kv.Value)
                )
            );

            // The data act above passes each remaining value through the parser registered for its
            // key in ParsingDictionary, applied to its string form. Values without a parser go
            // through AsNode, and null values stay null. The end-script key is still present here
            // because it was never removed, so it appears in the data act and then as a script
            // act.
            if (parsedDict.TryGetValue(cfg.LineEndCsScriptTag, out var endScrNode))
            {
                var endScript = AsString(endScrNode);
                if (!string.IsNullOrEmpty(endScript)) yield return new ActLineCsScript(endScript);
            }
        }

        /// <summary>
        /// Starts from all-NaN. X to Z fill Point and A to C fill Normal, so missing or non-numeric
        /// columns stay NaN.
        /// </summary>
        static DVec3d ReadGaxxy(JsonObject f, string g)
        {
            DVec3d v = DVec3d.NaN;
            for (int i = 0; i < 3; i++)
            {
                if (AsDouble(f[$"{g}{(char)('X' + i)}"], out var rp))
                    v.Point[i] = rp;

                if (AsDouble(f[$"{g}{(char)('A' + i)}"], out var mp))
                    v.Normal[i] = mp;
            }

            return v;
        }

        /// <summary>
        /// Stops at the first earlier piece with a token object, whether or not it holds
        /// coordinates.
        /// </summary>
        static DVec3d? FetchGaxxyBack(LazyLinkedListNode<SyntaxPiece> f, string g)
        {
            var prevNode = f.Previous;
            if (prevNode == null) return null;

            foreach (var prev in prevNode.EnumerateBack())
            {
                if (prev.Value.JsonObject?[Byte4preamble.Tkn]?.AsObject() is JsonObject tokens)
                {
                    var v = ReadGaxxy(tokens, g);
                    return v;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike FetchGaxxyBack, keeps walking past earlier rows whose value for the key is
        /// missing or unreadable.
        /// </summary>
        static TimeSpan? FetchJsonValueBack(
            LazyLinkedListNode<SyntaxPiece> f, string g)
        {
            var prevNode = f.Previous;
            if (prevNode == null) return null;
            foreach (var prev in prevNode.EnumerateBack())
            {
                if (prev.Value.JsonObject?[Byte4preamble.Tkn]?.AsObject() is JsonObject tokens
                    && AsTimeSpan(AsString(tokens[g]), out var v)) return v;
            }
            return null;
        }

        /// <summary>
        /// Strips line feeds, then tries TimeSpan parsing. If that fails it tries DateTime parsing
        /// and keeps only the time of day, so any date part is dropped.
        /// </summary>
        static bool AsTimeSpan(string f, out TimeSpan g)
        {
            g = default;
            if (string.IsNullOrEmpty(f)) return false;

            f = f.Replace(Byte4preamble.LineFeed, Byte4preamble.EmptyString);

            // 1. 표준 TimeSpan 형식(01:02:03 또는 1.02:03:04) 체크
            if (TimeSpan.TryParse(f, out g)) return true;

            // 2. DateTime 형식(2026-02-27 01:02:03 등) 체크 후 TimeOfDay 추출
            if (DateTime.TryParse(f, out var d))
            {
                g = d.TimeOfDay;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only string JSON values produce text; numbers, booleans and containers give null.
        /// </summary>
        static string AsString(JsonNode f) =>
            f is JsonValue v && v.TryGetValue<string>(out var str) ? str : null;

        /// <summary>
        /// On failure the output is set to zero.
        /// </summary>
        static bool AsDouble(JsonNode f, out double g)
        {
            if (f is JsonValue v && v.TryGetValue<double>(out g)) return true;
            g = 0;
            return false;
        }

        /// <summary>
        /// Tries double, then bool, then string. Objects and arrays come back as JSON text, and
        /// null input gives null.
        /// </summary>
        static object AsNode(JsonNode f)
        {
            if (f is JsonValue v)
            {
                if (v.TryGetValue<double>(out var d)) return d;
                if (v.TryGetValue<bool>(out var b)) return b;
                if (v.TryGetValue<string>(out var s)) return s;
            }

            // 객체나 배열인 경우 문자열JSON으로 반환
            return f?.ToJsonString();
        }
    }
}
