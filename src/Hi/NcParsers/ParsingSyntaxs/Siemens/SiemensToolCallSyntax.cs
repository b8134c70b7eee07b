/*
 * Recognises a tool call in a line's remaining text and records it. Build matches ExternalText
 * with the static regex built from SoftNcUtil.RegexFlagPrefix and
 * SoftNcExtensionAccessors.RegexTransName. It writes the captured group 1 as a plain string under
 * ToolCall in the nested object from SoftNcUtil.GetOrCreateNestedObject. It then passes the text
 * without the matched span to SoftNcUtil.SetAndTrimUnparsedText.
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
    /// Represents a SINUMERIK tool call prefix.
    /// </summary>
    public class SiemensToolCallSyntax :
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
            // TryAdd keeps any generator already registered under T. The generator always uses the
            // parameterless constructor, whatever arguments it gets.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new SiemensToolCallSyntax());

        }

        #endregion

        #region XML

        /// <summary>
        /// Gets the XML name.
        /// </summary>
        public static string XName => $"T";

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
        public SiemensToolCallSyntax()
        {
        }
        /// <summary>
        /// Initializes a new instance from XML.
        /// </summary>
        public SiemensToolCallSyntax(
            XElement src)
        {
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
        /// Parses a leading tool call prefix.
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
            // A null text or a failed match returns with the record unchanged.
            var text_match = _leading.Match(text);
            if (!text_match.Success)
            {
                return;
            }
            // Unlike the other parsers' sections, this value is a bare string, not an object. If
            // group 1 did not take part in the match, it is an empty string.
            SoftNcUtil.GetOrCreateNestedObject(jObj)[SoftNcExtensionAccessors.ToolCall] = text_match.Groups[1].Value;
            // The match is cut out by index and length. A match at index 0 of length 4 in a
            // 10-character text leaves its last 6 characters for trimming.
            SoftNcUtil.SetAndTrimUnparsedText(
                jObj,
                text.Remove(text_match.Index, text_match.Length));


        }
        /// <summary>
        /// Compiled once and shared by all instances. IgnoreCase with CultureInvariant makes
        /// matching independent of the current culture's casing rules.
        /// </summary>
        static readonly Regex _leading = new Regex(
            $"{SoftNcUtil.RegexFlagPrefix}{SoftNcExtensionAccessors.RegexTransName}",
            RegexOptions.Compiled |
            RegexOptions.IgnoreCase |
            RegexOptions.CultureInvariant);

        #endregion

    }
}
