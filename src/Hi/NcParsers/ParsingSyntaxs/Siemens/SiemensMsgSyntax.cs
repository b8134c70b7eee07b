/*
 * Recognises an MSG clause in a line's remaining text and records it. Build reads the ExternalText
 * string from the piece's JSON record and matches it with a static regex built from
 * SoftNcUtil.RegexFlagPrefix and SoftNcExtensionAccessors.RegexMsg. On a match it writes a
 * MessageMsg section at the top level of the record and reports any captured text to the
 * diagnostics. It then passes the text, minus the matched span, to
 * SoftNcUtil.SetAndTrimUnparsedText. Instances hold no state; only the regex is shared.
 */
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens
{
    /// <summary>
    /// Represents a quoted message piece for SINUMERIK.
    /// </summary>
    public class SiemensMsgSyntax :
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
            // TryAdd keeps any generator already registered under the same name. The generator
            // ignores all five arguments and always builds a new instance with the parameterless
            // constructor.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new SiemensMsgSyntax());

        }

        #endregion

        #region XML

        /// <summary>
        /// Gets the XML name.
        /// </summary>
        public static string XName => $"MSG";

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

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public SiemensMsgSyntax()
        {
        }
        /// <summary>
        /// Initializes a new instance from XML.
        /// </summary>
        public SiemensMsgSyntax(
            XElement src)
        {
        }

        #endregion

        #region 自己紹介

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
        /// Parses a trailing MSG clause.
        /// </summary>
        public void Build(
            Hi.Common.Collections.LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var jObj = syntaxPieceNode.Value.JsonObject;
            var text = jObj[SoftNcExtensionAccessors.ExternalText]?.GetValue<string>();
            // A record without ExternalText, or text the regex does not match, returns early, so
            // the record and its unparsed text stay exactly as they were.
            if (text is null)
            {
                return;
            }
            var text_match = _trailing.Match(text);
            if (!text_match.Success)
            {
                return;
            }
            var section = new JsonObject();
            // Group 1 is optional. Without it, the section stays empty but is still written, and
            // no system message is sent.
            if (text_match.Groups[1].Success)
            {
                var value = text_match.Groups[1].Value;
                section[SoftNcExtensionAccessors.Text] = value;
                ncDiagnosticProgress?.SystemMessage(syntaxPieceNode.Value, SoftNcExtensionAccessors.MessageMsg, value);
            }
            jObj[SoftNcExtensionAccessors.MessageMsg] = section;
            // Only the matched span is cut out. For a 19-character text matched at index 7 with
            // length 12, the first 7 characters remain to be trimmed and stored.
            SoftNcUtil.SetAndTrimUnparsedText(
                jObj,
                text.Remove(text_match.Index, text_match.Length));
        }
        /// <summary>
        /// Static and compiled once for all instances. IgnoreCase with CultureInvariant keeps
        /// case-insensitive matching independent of the current culture.
        /// </summary>
        static readonly Regex _trailing = new Regex(
            $"{SoftNcUtil.RegexFlagPrefix}{SoftNcExtensionAccessors.RegexMsg}",
            RegexOptions.Compiled |
            RegexOptions.IgnoreCase |
            RegexOptions.CultureInvariant);

        #endregion

    }

}
