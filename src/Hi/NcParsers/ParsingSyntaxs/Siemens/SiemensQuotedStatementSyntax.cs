/*
 * Marks a line containing a double quote as a non-executable statement. Build uses no regex: any
 * double-quote character anywhere in ExternalText makes it take the whole trimmed text. It stores
 * that text as ValueName in a QuotedStatement object inside the nested object that
 * SoftNcUtil.GetOrCreateNestedObject returns. It reports the text to the diagnostics as
 * unsupported with NotExecute, then sets the unparsed text to empty.
 */
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens
{
    /// <summary>
    /// Represents a non-executable quoted statement.
    /// </summary>
    public class SiemensQuotedStatementSyntax : ISituNcSyntax
    {
        /// <summary>
        /// The section key for quoted statements.
        /// </summary>
        public const string SectionKey = "QuotedStatement";

        /// <summary>
        /// The key for quoted statement text.
        /// </summary>
        public const string StatementKey = "Statement";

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
            // The generator ignores its arguments and always uses the parameterless constructor,
            // so no XML content shapes the instance.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new SiemensQuotedStatementSyntax());

        }

        #endregion

        #region XML

        /// <summary>
        /// Gets the XML name.
        /// </summary>
        public static string XName => $"QuotedStatement";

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
        public SiemensQuotedStatementSyntax()
        {
        }

        /// <summary>
        /// Initializes a new instance from XML.
        /// </summary>
        public SiemensQuotedStatementSyntax(XElement src)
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
        /// Records a text containing a quote as a non-executable statement and consumes the whole text.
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
            // Lines without a double quote are left untouched. The quote's position does not
            // matter, so A B "C qualifies just as "A B" does.
            if (!text.Contains('"'))
            {
                return;
            }
            // Only outer whitespace is trimmed; quotes and inner text are kept as written, so '
            // X"1" ' is stored as 'X"1"'.
            var statement = text.Trim();
            SoftNcUtil.GetOrCreateNestedObject(jObj)[SoftNcExtensionAccessors.QuotedStatement] = new JsonObject
            {
                [SoftNcExtensionAccessors.ValueName] = statement,
            };
            // The unsupported warning goes out only when a diagnostics object is given; the record
            // is filled either way.
            ncDiagnosticProgress?.UnsupportedMessage(
                syntaxPieceNode.Value,
                SoftNcExtensionAccessors.QuotedStatement,
                SoftNcExtensionAccessors.NotExecute,
                statement);
            // Passing an empty string consumes the whole line, so no unparsed text remains after a
            // match.
            SoftNcUtil.SetAndTrimUnparsedText(jObj, string.Empty);
        }

        #endregion
    }
}
