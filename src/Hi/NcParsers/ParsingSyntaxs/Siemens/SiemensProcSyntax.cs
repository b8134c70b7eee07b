/*
 * Recognises a procedure call in a line's remaining text and records it. Build reads ExternalText
 * and matches it with the static regex built from SoftNcExtensionAccessors.RegexProc. It stores
 * group 1 as Key and the trimmed group 2 as ValueName in a ProcedureCall section at the top level
 * of the record. It then passes the text without the matched span to
 * SoftNcUtil.SetAndTrimUnparsedText. Unlike the MSG parser, it sends no diagnostic message.
 */
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens
{
    /// <summary>
    /// Represents a trailing Siemens procedure call.
    /// </summary>
    public class SiemensProcSyntax :
        ISituNcSyntax
    {
        #region Regist

        /// <summary>
        /// Registers the syntax with the factory.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            if (factory is null)
            {
                factory = XFactory.Default;
            }
            // TryAdd leaves any generator already registered as Dialog in place; the new generator
            // ignores its arguments.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new SiemensProcSyntax());

        }

        #endregion

        #region XML

        /// <summary>
        /// Gets the XML name.
        /// </summary>
        public static string XName => $"Dialog";

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public SiemensProcSyntax()
        {
        }

        /// <summary>
        /// Initializes a new instance from XML.
        /// </summary>
        public SiemensProcSyntax(
            XElement src)
        {
        }

        /// <summary>
        /// Creates an XML element.
        /// </summary>
        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        #endregion

        #region 自分紹介

        /// <summary>
        /// Gets the syntax name.
        /// </summary>
        public string Name
        {
            get
            {
                return XName;
            }
        }

        /// <summary>
        /// Parses a trailing Siemens procedure call.
        /// </summary>
        public void Build(
            Hi.Common.Collections.LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var jObj = syntaxPieceNode.Value.JsonObject;
            var text = jObj[SoftNcExtensionAccessors.ExternalText]?.GetValue<string>();
            if (text is null)
            {
                return;
            }
            // Regex.Match returns the first match, scanning left to right. No match leaves the
            // record unchanged.
            var text_match = _trailing.Match(text);
            if (!text_match.Success)
            {
                return;
            }
            // Key is always written. If group 1 did not take part in the match, its Value is an
            // empty string.
            var section = new JsonObject()
            {
                [SoftNcExtensionAccessors.Key] = text_match.Groups[1].Value,
            };
            var value = text_match.Groups[2].Value.Trim();
            // ValueName is omitted when group 2 is empty or only whitespace; for example, a
            // captured "   " trims to length 0.
            if (value.Length > 0)
            {
                section[SoftNcExtensionAccessors.ValueName] = value;
            }
            jObj[SoftNcExtensionAccessors.ProcedureCall] = section;
            // Removing by index and length cuts only this match, leaving any text before and after
            // it for trimming.
            SoftNcUtil.SetAndTrimUnparsedText(
                jObj,
                text.Remove(text_match.Index, text_match.Length));
        }
        /// <summary>
        /// Unlike the MSG and tool-call patterns, this pattern is used without
        /// SoftNcUtil.RegexFlagPrefix in front of it.
        /// </summary>
        static readonly Regex _trailing = new Regex(
            SoftNcExtensionAccessors.RegexProc,
            RegexOptions.Compiled |
            RegexOptions.IgnoreCase |
            RegexOptions.CultureInvariant);

        #endregion

    }

}
