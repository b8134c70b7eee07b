using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.Syntaxs;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// Fanuc <c>#3000</c> - <c>#3999</c> runtime reader. Reads the current sentence's
    /// <c>FanucSystemVariables</c> assignments first and falls back to the previous sentence's.
    /// </summary>
    public class FanucSystemControlVariableLookup : IRuntimeVariableLookup, IMakeXmlSource
    {
        /// <summary>Fanuc <c>#3001</c> watch-timer id (ms). Defaults to 0 when not pinned.</summary>
        public const int MillisecondTimerId = 3001;
        /// <summary>Fanuc <c>#3002</c> watch-timer id (hours). Defaults to 0 when not pinned.</summary>
        public const int HourTimerId = 3002;

        /// <summary>Registers the XML factory generator for this element.</summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, baseDirectory, relFile, progress, args) => new FanucSystemControlVariableLookup(e));
        }

        /// <summary>XML element name.</summary>
        public static string XName => nameof(FanucSystemControlVariableLookup);

        /// <summary>Parameterless constructor required by the factory.</summary>
        public FanucSystemControlVariableLookup() { }
        /// <summary>Deserializes from XML. Prefer <see cref="FanucSystemControlVariableLookup.Reg"/>.</summary>
        public FanucSystemControlVariableLookup(XElement src) { }

        /// <summary>Serializes to XML for the build path.</summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName);

        public double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies)
        {
            if (string.IsNullOrEmpty(key) || key[0] != '#') return null;
            if (!int.TryParse(key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int num)) return null;
            if (num < FanucSystemControlVariableSyntax.SystemControlMin || num > FanucSystemControlVariableSyntax.SystemControlMax) return null;

            // #3001 / #3002 give no value while the sentence carries a pin or unpinnable marker.
            bool isTimerMsOrHr = (num == 3001 || num == 3002);
            if (isTimerMsOrHr && node is not null)
            {
                var here = SoftNcUtil.GetNestedObject(node.Value.JsonObject);
                if (here is not null && (here[HiJP.FanucTimerMsHrPin] is not null || here[HiJP.FanucTimerMsHrUnpinnable] is not null))
                    return null;
            }

            var currentBag = node?.Value.JsonObject[HiJP.FanucSystemVariables]?[HiJP.Assignments] as JsonObject;
            if (currentBag is not null && currentBag.ContainsKey(key))
            {
                var node2 = currentBag[key];
                return node2 is null ? null : JsonUtil.GetDouble(node2);
            }

            var prevBag = node?.Previous?.Value.JsonObject[HiJP.FanucSystemVariables]?[HiJP.Assignments] as JsonObject;
            if (prevBag is not null && prevBag.ContainsKey(key))
            {
                var node2 = prevBag[key];
                return node2 is null ? null : JsonUtil.GetDouble(node2);
            }

            // Count-zero default for unassigned timer reads.
            return isTimerMsOrHr ? 0.0 : null;
        }
    }
}
