/*
 * Turns a block's spindle-speed value and spindle-direction flags into an accumulated spindle
 * state stored on the node's JSON, taking over whatever is missing from the previous node. Build
 * reads the speed from the parse section, and ResolveDirection consumes direction flags, with
 * machine-specific aliases checked before the standard codes. Any value that was read is removed
 * from the parse section. FindPreStateWithKey supplies the missing half from the previous node's
 * accumulated section, and WriteState stores the merged result so the next node can look back one
 * step.
 */
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>주축 회전수와 방향 플래그를 읽어 누적 상태로 기록하고, 빠진 값은 직전 상태에서 이월한다.</summary>
    public class SpindleSpeedSyntax : ISituNcSyntax
    {
        /// <summary>
        /// A null factory falls back to XFactory.Default; TryAdd keeps any generator already
        /// registered under the same name instead of replacing it.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }
            factory.Generators.TryAdd(XName, (element, baseDir, reference, progress, objs) => { return new SpindleSpeedSyntax(element); });
        }
        public static string XName => nameof(SpindleSpeedSyntax);
        public SpindleSpeedSyntax()
        {            
        }
        /// <summary>
        /// The XML element is ignored, because this syntax has no configurable settings.
        /// </summary>
        public SpindleSpeedSyntax(XElement src)
        {
        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }
        public string Name => XName;
        /// <summary>
        /// Reads speed and direction for the current block, cleans the parse section, fills gaps
        /// from the previous node, and writes the state unless neither value exists anywhere.
        /// </summary>
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, System.Collections.Generic.List<Dependencys.INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var jsonObject = syntaxPieceNode.Value.JsonObject;

            // 1) 파서가 채운 값
            var parsing = jsonObject[General.SyntaxParse]?.AsObject();
            // Takes the first spindle configuration in the dependency list; it is null when the
            // list is null or holds none, and then only the built-in codes are recognised.
            var sys = ncDependencyList?.OfType<Dependencys.ISpindleControlConfig>().FirstOrDefault();
            double? rpm = SoftNcUtil.GetParsedDouble(parsing, App.Localization.StringTable.CachedText151(), syntaxPieceNode.Value, ncDiagnosticProgress);
            SpindleDirection? dir = ResolveDirection(parsing, sys);
            if (rpm.HasValue)
            {
                // The speed key is removed only when a value was actually read, so an unreadable
                // entry stays in the parse section.
                parsing?.Remove(App.Localization.StringTable.CachedText151());
            }
            if (rpm.HasValue || dir.HasValue)
            {
                SoftNcUtil.PruneEmptyEntries(jsonObject);
            }

            // 2) 누락분은 직전 SpindleSpeedSyntax 상태(AccumulatedState)에서 이월
            if (!rpm.HasValue || !dir.HasValue)
            {
                // Looks back exactly one node, so carry-over across many blocks works only because
                // every node that has any spindle state writes its own section.
                var prev = FindPreStateWithKey(syntaxPieceNode);
                rpm = rpm ?? prev?.rpm;
                dir = dir ?? prev?.dir;
            }
            if (!rpm.HasValue && !dir.HasValue)
            {
                return;  // 이월할 주축 상태도 없음
            }
            // When only a direction is known the speed is written as 0; for example, a previous
            // state of 1200 CW followed by a block holding only the stop code yields 1200 STOP.
            WriteState(jsonObject, rpm.GetValueOrDefault(), dir);
        }
        /// <summary>유효 상태를 현재 노드에 기록 — 항상 기록해야 다음 노드의 이월원이 된다.</summary>
        private static void WriteState(JsonObject json, double rpm, SpindleDirection? dir)
        {
            var node = new JsonObject { [SyntaxNode.SpindleSpeed] = rpm };
            if (dir.HasValue)
            {
                node[SyntaxNode.SpindleDir] = dir.Value.ToString();
            }
            json[AccumulatedState.SpindleSpeedSyntax] = node;
        }
        /// <summary>직전 노드의 유효 상태. rpm 또는 dir 중 하나라도 기록됐을 때만 반환.</summary>
        private static (double rpm, SpindleDirection? dir)? FindPreStateWithKey(LazyLinkedListNode<SyntaxPiece> node)
        {
            // A previous node without a spindle section ends the look-back here.
            var pre = node.Previous?.Value.JsonObject[AccumulatedState.SpindleSpeedSyntax]?.AsObject();
            if (pre == null)
            {
                return null;
            }
            double? rpm = SoftNcUtil.GetMachineStateDouble(pre, SyntaxNode.SpindleSpeed);
            string dirText = pre[SyntaxNode.SpindleDir]?.GetValue<string>();
            SpindleDirection? dir = dirText != null && System.Enum.TryParse(dirText, out SpindleDirection parsedDir)
                ? parsedDir
                : null;
            if (!rpm.HasValue && !dir.HasValue)
            {
                return null;
            }
            // A missing speed becomes 0 while the direction keeps its nullable value.
            return (rpm.GetValueOrDefault(), dir);
        }
        /// <summary>
        /// parsing["Flags"] 에서 주축 방향 플래그를 찾아 방향으로 번역하고 키를 제거. 못 찾으면 null.
        /// 머신별 별칭은 ISpindleControlConfig에서 먼저 해석한다.
        /// </summary>
        private static SpindleDirection? ResolveDirection(JsonObject parsing, Dependencys.ISpindleControlConfig sys)
        {
            // Without a flags array there is nothing to translate, and the parse section is left
            // untouched.
            if (!(parsing?[SyntaxNode.Flags] is JsonArray flags))
            {
                return null;
            }
            SpindleDirection? dir = null;
            System.Collections.Generic.List<string> consumed = null;
            foreach (var flagNode in flags)
            {
                // Null entries in the flags array are skipped.
                string flag = flagNode?.GetValue<string>();
                if (flag == null)
                {
                    continue;
                }
                SpindleDirection? candidate;
                // Machine aliases take priority, so a configuration can remap a flag that would
                // otherwise match one of the standard codes below.
                if (sys != null && sys.TryResolveDirection(flag, out var mapped))   // 머신별 별칭
                {
                    candidate = mapped;
                }
                else if (flag.Equals(FlagTakeUtil.M("03"), System.StringComparison.OrdinalIgnoreCase)) { candidate = SpindleDirection.CW; }
                else if (flag.Equals(FlagTakeUtil.M("04"), System.StringComparison.OrdinalIgnoreCase)) { candidate = SpindleDirection.CCW; }
                else if (flag.Equals(FlagTakeUtil.M("05"), System.StringComparison.OrdinalIgnoreCase)) { candidate = SpindleDirection.STOP; }
                else { continue; }  // 주축 코드가 아닌 플래그는 건드리지 않는다

                // When several direction flags appear in one block, the last one in array order
                // decides the direction.
                dir = candidate;
                (consumed ?? (consumed = new System.Collections.Generic.List<string>())).Add(flag);
            }
            // Flags are removed only after the loop finishes, because removing them inside it
            // would change the array being enumerated.
            if (consumed != null)
            {
                foreach (var flag in consumed)
                {
                    SoftNcUtil.RemoveFlagFromArray(parsing, flag);
                }
            }
            return dir;
        }
    }
}
