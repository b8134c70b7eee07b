/*
 * Recognises a REPEATB-style repeat call in a line's remaining text. Build matches ExternalText
 * with the static regex built from SoftNcExtensionAccessors.RegexRepeat. It stores group 1 as
 * Name, the optional group 2 as the string Interval and the optional group 3 as the integer Count.
 * These go in a RepeatParam object inside the nested object from
 * SoftNcUtil.GetOrCreateNestedObject. The text without the matched span then goes to
 * SoftNcUtil.SetAndTrimUnparsedText.
 */
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens
{
    /// <summary>
    /// Represents a SINUMERIK REPEATB subroutine-call suffix.
    /// </summary>
    public class SiemensRepeatParsingSyntax : ISituNcSyntax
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
            // TryAdd does not overwrite a generator already registered under REPEATB; the new
            // generator ignores its arguments.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new SiemensRepeatParsingSyntax());

        }

        #endregion

        #region XML

        /// <summary>
        /// Gets the XML name.
        /// </summary>
        public static string XName => $"REPEATB";

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public SiemensRepeatParsingSyntax()
        {
        }

        /// <summary>
        /// Initializes a new instance from XML.
        /// </summary>
        public SiemensRepeatParsingSyntax(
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
        /// Parses a trailing REPEATB loop count.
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
            // A null ExternalText or a failed match returns before anything is written.
            var text_match = _trailing.Match(text);
            if (!text_match.Success)
            {
                return;
            }
            // Name is always set. It is an empty string if group 1 did not take part in the match.
            var section = new JsonObject()
            {
                [SoftNcExtensionAccessors.Name] = text_match.Groups[1].Value,
            };
            // Interval is kept as the raw captured string, not converted to a number.
            if (text_match.Groups[2].Success)
            {
                section[SoftNcExtensionAccessors.Interval] = text_match.Groups[2].Value;
            }
            if (text_match.Groups[3].Success)
            {
                // Count becomes a JSON number, so a captured 3 is stored as 3. int.Parse uses the
                // current culture and throws if the capture is not an integer within Int32 range.
                // It throws before the record or the unparsed text is changed.
                section[SoftNcExtensionAccessors.Count] = int.Parse(text_match.Groups[3].Value);
            }
            // The section goes into the nested object rather than the record's top level. The
            // indexer replaces any RepeatParam value already under that key.
            SoftNcUtil.GetOrCreateNestedObject(jObj)[SoftNcExtensionAccessors.RepeatParam] = section;
            SoftNcUtil.SetAndTrimUnparsedText(
                jObj,
                text.Remove(text_match.Index, text_match.Length));
        }
        static readonly Regex _trailing = new Regex(
            SoftNcExtensionAccessors.RegexRepeat,
            RegexOptions.Compiled |
            RegexOptions.IgnoreCase |
            RegexOptions.CultureInvariant);

        #endregion

    }

}
