/*
 * Pulls named variable assignments that follow a slash tag out of a syntax piece's text and stores
 * them as name/value pairs under CategoryPath in the piece's nested JSON object. Build builds one
 * regular expression from shared fragments and IdentPattern. It then cuts each matched right-hand
 * side with the RhsDialect prefix parser or, failing that, at the first terminate word. Consumed
 * text is removed from the piece's text, while any cut-off suffix is kept. MakeXmlSource writes
 * the same elements that the XML constructor reads.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>
    /// 슬래시 태그 뒤에 오는 이름 변수 할당 구문을 파싱한다.
    /// <para>
    /// <see cref="RhsDialect"/> 에 의해 RHS 구간을 절단하는 방식이 달라진다.
    /// </para>
    /// </summary>
    public class NamedVarAssignmentSyntax
        : ISituNcSyntax
    {
        /// <summary>
        /// A letter or underscore followed by one or more word characters, so a name must be at
        /// least two characters long; it is inserted into the Build regex as is and matched
        /// case-insensitively.
        /// </summary>
        public const string DefaultIdentPattern = @"[A-Za-z_]\w+";

        /// <summary>
        /// <see cref="CNDBParsingCategoryName.NamedAssignmentVariables"/>.
        /// </summary>
        public static IReadOnlyList<string> DefaultCategoryPath { get; } =
            [
                CNDBParsingCategoryName.NamedAssignmentVariables,
            ];

        /// <summary>
        /// 할당 문장을 분류하기 위한 카테고리 경로.
        /// </summary>
        public List<string> CategoryPath { get; set; }

        /// <summary>
        /// 우변(RHS) 값 구간을 끊는 종결 키워드.
        /// </summary>
        public List<string> TerminateWords { get; set; }

        /// <summary>
        /// CNC VAR 이름 정규식 패턴.
        /// </summary>
        public string IdentPattern { get; set; }

        /// <summary>
        /// <c>=</c> 우변(RHS) 표현식 구간을 어떻게 잘라낼지 결정하는 방언.
        /// </summary>
        public NcExpressionDialect RhsDialect { get; set; }

        /// <summary>
        /// A null categoryPath falls back to DefaultCategoryPath and a null terminateWords to an
        /// empty list, and both are copied into new lists; RhsDialect is not set here and keeps the
        /// enum's default value.
        /// </summary>
        public NamedVarAssignmentSyntax
            ( IEnumerable<string> categoryPath,
              IEnumerable<string> terminateWords = null,
              string identPattern = DefaultIdentPattern )
        {
            var computedCategoryPath = categoryPath ?? DefaultCategoryPath;
            CategoryPath = new List<string>(computedCategoryPath);
            TerminateWords = terminateWords != null
                ? new List<string>(terminateWords)
                : new List<string>();
            IdentPattern = identPattern;
        }

        #region XML IO

        /// <summary>
        /// XML 루트 엘리먼트의 이름.
        /// </summary>
        public static string XName => "namedVarAssignment";

        /// <summary>
        /// 이 구문 블럭을 운용하는 팩토리에 대입합니다.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            if (factory == null)
                factory = XFactory.Default;
            // TryAdd keeps a generator already registered under XName; the generator passes only
            // its first argument, the XML element, to the XML constructor.
            factory.Generators.TryAdd( XName,
                                       (d, e, f, g, h) =>
                                           new NamedVarAssignmentSyntax(d) );
        }

        /// <summary>
        /// XML 에서 생성할 때 사용합니다.
        /// </summary>
        public NamedVarAssignmentSyntax(XElement src)
        {
            var categoryPath = src.Element( AttributeName.CategoryPath );

            // A missing CategoryPath element gives DefaultCategoryPath, but an element with no
            // items gives an empty path.
            CategoryPath = categoryPath == null
                ? new List<string>(DefaultCategoryPath)
                : categoryPath.Elements( AttributeName.Item )
                              .Select( d => d.Value )
                              .ToList();

            TerminateWords = src.Element( AttributeName.TerminateWords )
                                ?.Elements( AttributeName.Item )
                                .Select( d => d.Value ).ToList()
                             ?? new List<string>();

            // A missing element gives the default pattern, while an empty element gives an empty
            // pattern string.
            IdentPattern = src.Element( AttributeName.IdentPattern )?.Value
                           ?? DefaultIdentPattern;

            // A missing element, or text that is neither a member name nor a number of
            // NcExpressionDialect, leaves RhsDialect as None.
            RhsDialect = Enum.TryParse<NcExpressionDialect>
                             ( src.Element( AttributeName.RhsDialect )?.Value,
                               out var dialect )
                             ? dialect
                             : NcExpressionDialect.None;
        }

        /// <summary>
        /// XML 으로 내보냅니다.
        /// </summary>
        public XElement MakeXmlSource( string baseDirectory,
                                       string relFile,
                                       bool exhibitionOnly )
        {
            return new XElement( XName,
                                 new XElement
                                     ( AttributeName.CategoryPath,
                                       CategoryPath.Select
                                           ( d => new XElement
                                                  ( AttributeName.Item, d ) ) ),
                                 new XElement
                                     ( AttributeName.TerminateWords,
                                       TerminateWords.Select
                                           ( d => new XElement
                                                  ( AttributeName.Item, d ) ) ),
                                 new XElement
                                     ( AttributeName.IdentPattern,
                                       IdentPattern ),
                                 new XElement
                                     ( AttributeName.RhsDialect,
                                       RhsDialect.ToString() ) );
        }

        #endregion

        /// <summary>
        /// 내부 이름.
        /// </summary>
        public string Name => GetType().Name;

        /// <summary>
        /// 할당 값 문자열 <paramref name="setup"/> 을 JSON 노드로 변환합니다.
        /// </summary>
        protected virtual JsonNode ToAssignmentJsonNode( string setup )
        {
            // The string converts implicitly to a JSON string value; subclasses can override this
            // to store values in another JSON form.
            return setup;
        }

        /// <summary>
        /// Each match yields one TagValue of name, trimmed value and the exact text consumed, and
        /// all of them are written in one call after the loop; a piece without text or without
        /// matches is left untouched.
        /// </summary>
        public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
                           List<INcDependency> ncDependencyList,
                           NcDiagnosticProgress ncDiagnosticProgress )
        {
            var jobj = syntaxPieceNode.Value.JsonObject;
            var text = jobj[ NcSyntaxJsonName.Text ]?.GetValue<string>();
            if ( text == null )
                return;

            var content = RegexNames.Content;
            var valueGroup = $"{RegexNames.GroupOpen}{content}{RegexNames.GroupClose}";
            var regex = $"{RegexNames.RhsLead}{valueGroup}{RegexNames.OnlyLine}";
            // The first capture group is the name matched by IdentPattern and the second is the
            // raw right-hand side, which may run on past the assignment; the cutting below
            // shortens it.
            var tagRegex = $"{SoftNcUtil.RegexFlagPrefix}{RegexNames.TagSLASH}{IdentPattern}{RegexNames.DoNotGroupAssignment}{regex}";
            var matches = Regex.Matches( text, tagRegex,
                                         RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
            if ( matches.Count == 0 )
                return;
            Regex terminateRegex = null;
            if ( TerminateWords.Count > 0 )
            {
                // Words are escaped and bounded by \b, so terminate words THEN and DO give
                // \b(?:THEN|DO)\b, which matches THEN in 'A THEN' but not inside 'ATHENS'.
                terminateRegex
                    = new Regex( $@"\b(?:{string.Join( @"|", TerminateWords.Select( Regex.Escape ) )})\b",
                                 RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
            }
            var dialectPrefixParser
                = NcExpressionDialectUtil.MakePrefixParser( RhsDialect );
            var items = new List<TagValue>();
            foreach ( Match match in matches )
            {
                var itemText = match.Value;
                var name = match.Groups[1].Value;
                var value = match.Groups[2].Value;
                var exSuffix = string.Empty;
                // The dialect parser wins when it reports a positive end index; an end index of
                // zero or a failed parse falls through to the terminate words. With terminate word
                // THEN and value 'A+1 THEN X', the match at index 4 leaves value 'A+1 ' and suffix
                // 'THEN X'.
                if ( dialectPrefixParser != null
                     && dialectPrefixParser( value, out var endIndex )
                     && endIndex > 0 )
                {
                    exSuffix = value.Substring( endIndex );
                    value = value.Substring( 0, endIndex );
                }
                else if ( terminateRegex != null )
                {
                    var m = terminateRegex.Match( value );
                    if ( m.Success )
                    {
                        exSuffix = value.Substring( m.Index );
                        value = value.Substring( 0, m.Index );
                    }
                }
                value = value.Trim();
                // The suffix is cut off the end of the whole match, so it stays in the text for
                // later syntaxes to parse.
                var processedText = exSuffix.Length > 0
                                    ? itemText.Substring( 0, itemText.Length - exSuffix.Length )
                                    : itemText;
                // string.Replace removes every occurrence of processedText in the remaining text,
                // not only the one at this match's position.
                text = text.Replace( processedText, string.Empty );
                items.Add( new TagValue( name, value,
                                         processedText ) );
            }
            if ( !items.Any() )
                return;

            var dependencyAssignments = SoftNcUtil.GetOrCreateNestedObject( jobj );

            // Items go into the piece's nested object under CategoryPath, with each value
            // converted through ToAssignmentJsonNode.
            NcSyntaxUtil.SetTagValues( dependencyAssignments, CategoryPath, items,
                                       ToAssignmentJsonNode );

            // 텍스트 값 변경하기
            SoftNcUtil.SetAndTrimUnparsedText( jobj, text );
        }
    }
}
