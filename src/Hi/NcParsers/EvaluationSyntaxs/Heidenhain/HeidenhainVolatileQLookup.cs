/*
 * Get accepts the Q word followed by plain digits and rejects numbers outside the inclusive range
 * 200 to 1999. It then reads the matching symbol from the Evaluations object of the current piece,
 * or failing that, of the piece immediately before it. No state is kept between calls, and the XML
 * form carries no settings.
 */
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain
{
    /// <summary>
    /// Resolves volatile Q parameters (Q200-Q1999) from the evaluations of the current syntax piece,
    /// falling back to the evaluations of the previous piece.
    /// </summary>
    public class HeidenhainVolatileQLookup : IRuntimeVariableLookup, IMakeXmlSource
    {
        public const int VolatileMin = 200;
        public const int VolatileMax = 1999;

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, static (d, e, f, g, h) => new HeidenhainVolatileQLookup(d));
        }

        public static string XName => IsoNcSyntaxNames.HeidenhainVolatileQLookup;

        public HeidenhainVolatileQLookup()
        {
        }

        public HeidenhainVolatileQLookup(XElement src)
        {
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        /// <summary>
        /// Parsing uses NumberStyles.None, so a sign or whitespace fails and yields null. For
        /// number 250, the key looked up is SxUseCase.QVolatilePrefix followed by 250. Numbers 199
        /// and 2000 are rejected.
        /// </summary>
        public double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies)
        {
            if (!QPrefixParser.TryParseQNumber(key, out int n))
                return null;

            if (n < VolatileMin || n > VolatileMax)
                return null;

            string symbol = SxUseCase.QVolatilePrefix + n;

            JsonObject evalJo = node?.Value.JsonObject
                [SxUseCase.EvaluationSyntaxsName]?[SxUseCase.EvaluationsName] as JsonObject;
            // ContainsKey separates an explicit null, which returns null without consulting the
            // previous piece, from an absent key.
            if (evalJo != null && evalJo.ContainsKey(symbol))
            {
                var val = evalJo[symbol];
                return val == null ? null : JsonUtil.GetDouble(val);
            }

            // The fallback reaches back exactly one piece; older pieces are not searched.
            JsonObject prevJo = node?.Previous?.Value.JsonObject
                [SxUseCase.EvaluationSyntaxsName]?[SxUseCase.EvaluationsName] as JsonObject;
            if (prevJo == null)
                return null;

            var prevVal = prevJo[symbol];
            return prevVal == null ? null : JsonUtil.GetDouble(prevVal);
        }
    }
}
