/*
 * Finds slash-tagged numbered flags made of one of the configured code prefixes and a number, and
 * moves them from a syntax piece's text into a JSON array under CategoryPath in the piece's nested
 * object. AllowDecimal picks which numeric tail the pattern accepts. Matches are stored in text
 * order after normalizing, then removed from the text back to front. Settings come from the
 * constructor or XML, and MakeXmlSource writes the elements the XML constructor reads.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>
    /// <c>/N20 </c> 등을 파싱하는 구문.
    /// </summary>
    public class NumberedFlagSyntax
        : ISituNcSyntax
    {
        /// <summary>
        /// 카테고리 경로.
        /// </summary>
        public List<string> CategoryPath { get; set; }

        /// <summary>
        /// 코드 접두어 목록.
        /// </summary>
        public List<string> CodePrefixes { get; set; }

        /// <summary>
        /// <c>/N20.5 </c> 라인 태그와 같이 소수점 아래 숫자를 허용하는지.
        /// </summary>
        public bool AllowDecimal { get; set; }

        /// <summary>
        /// Both sequences are copied into new lists; passing null for either throws from the List
        /// constructor.
        /// </summary>
        public NumberedFlagSyntax
            ( IEnumerable<string> categoryPath,
              IEnumerable<string> codePrefixes,
              bool allowDecimal = true )
        {
            CategoryPath = new List<string>( categoryPath );
            CodePrefixes = new List<string>( codePrefixes );
            AllowDecimal = allowDecimal;
        }

        #region XML IO

        /// <summary>
        /// XML 루트 엘리먼트의 이름.
        /// </summary>
        public static string XName => "numberedFlags";

        /// <summary>
        /// 이 구문 블럭을 운용하는 팩토리에 대입합니다.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            if ( factory == null )
                factory = XFactory.Default;
            factory.Generators.TryAdd( XName,
                                       ( d, e, f, g, h ) =>
                                           new NumberedFlagSyntax( d ) );
        }

        /// <summary>
        /// XML 에서 생성할 때 사용합니다.
        /// </summary>
        public NumberedFlagSyntax( XElement src )
        {
            // Missing CategoryPath or Names elements give empty lists rather than defaults.
            CategoryPath = src.Element( AttributeName.CategoryPath )
                               ?.Elements( AttributeName.Item )
                                .Select( d => d.Value ).ToList()
                             ?? new List<string>();
            CodePrefixes = src.Element( AttributeName.Names )
                              ?.Elements( AttributeName.Item )
                              .Select( d => d.Value ).ToList()
                           ?? new List<string>();
            // bool.Parse accepts true or false in any case and throws FormatException on other
            // text; a missing element parses DefaultValue.False.
            AllowDecimal = bool.Parse
                               ( src.Element( AttributeName.AllowDecimal )
                                    ?.Value
                                 ?? DefaultValue.False );
        }

        /// <summary>
        /// XML 으로 내보냅니다.
        /// </summary>
        public XElement MakeXmlSource( string baseDirectory,
                                       string relFile,
                                       bool exhibitionOnly )
        {
            // XElement writes the bool as lowercase true or false, which bool.Parse reads back.
            return new XElement( XName,
                                 new XElement
                                     ( AttributeName.CategoryPath,
                                       CategoryPath.Select
                                           ( d => new XElement
                                                  ( AttributeName.Item, d ) ) ),
                                 new XElement
                                     ( AttributeName.Names,
                                       CodePrefixes.Select
                                           ( d => new XElement
                                                  ( AttributeName.Item, d ) ) ),
                                 new XElement
                                     ( AttributeName.AllowDecimal,
                                       AllowDecimal ) );
        }

        #endregion

        /// <summary>
        /// 내부 이름.
        /// </summary>
        public string Name => XName;

        public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
                           List<INcDependency> ncDependencyList,
                           NcDiagnosticProgress ncDiagnosticProgress )
        {
            var jobj = syntaxPieceNode.Value.JsonObject;
            var text = jobj[ NcSyntaxJsonName.Text ]?.GetValue<string>();
            if ( text == null ) return;
            // Each prefix is escaped so its characters match literally, and the escaped prefixes
            // are joined with |.
            var starter = RegexNames.TagSLASH
                          + string.Join( @"|", CodePrefixes.Select( Regex.Escape ) )
                          + RegexNames.NumsAlongWithLongDotOrShortDot;
            var floatFlags = AllowDecimal
                                 ? RegexNames.AllowTrailingDecimalNumbers
                                 : RegexNames.OnlyIntegerValueationNumbers;
            var regex = SoftNcUtil.RegexFlagPrefix + starter + floatFlags;

            var matches
                = Regex.Matches( text, regex,
                                 RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
            // Nothing is written when no flag matches, so the nested object is not created.
            if ( !matches.Any() )
                return;

            var targetNode = JsonUtil.CallJsonArrayByPath( SoftNcUtil.GetOrCreateNestedObject( jobj ),
                                                           CategoryPath );
            // Matches are appended to the array at CategoryPath in the order they occur in the
            // text.
            foreach ( Match item in matches )
            {
                targetNode.Add( NormalizeFullMatch( item ) );
            }

            // 텍스트 값 변경하기
            foreach ( var item in matches.Reverse() )
            {
                // Removing from the last match backwards keeps earlier indices valid: for matches
                // at index 0 length 4 and index 10 length 5, cutting at 10 first leaves the match
                // at 0 unchanged.
                text = text.Remove( item.Index, item.Length );
            }

            SoftNcUtil.SetAndTrimUnparsedText( jobj, text );
        }

        /// <summary>
        /// 정규화 로직.
        /// </summary>
        private static string NormalizeFullMatch( Match match )
        {
            // Group 1 is the code and group 2 its digits. A single digit is padded with a leading
            // zero and rebuilt from the groups alone, so code N with digit 5 gives N05; longer
            // digits return the whole match text unchanged.
            var code = match.Groups[ 1 ].Value;
            var digits = match.Groups[ 2 ].Value;
            return digits.Length == 1
                       ? $"{code}0{digits}"
                       : match.Value;
        }
    }
}
