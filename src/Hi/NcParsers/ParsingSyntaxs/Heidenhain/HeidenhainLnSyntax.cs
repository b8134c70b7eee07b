/*
 * Turns the unparsed text of one program line into fields of a JSON context. Each syntax class
 * reads the remainder stored in the line's JsonObject and matches its own words with regular
 * expressions. It writes what it finds into a nested context object obtained from SoftNcUtil, cuts
 * the matched text out and stores the shorter remainder back. Because every Build works only on
 * what earlier syntaxes left, the order in which the syntaxes run over a line decides which one
 * claims shared words such as axis letters. Each class registers a generator under its type name
 * so it can be rebuilt from the XML made by MakeXmlSource; only HeidenhainLSyntax carries a
 * setting, its tag list.
 */
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common;
using App.Localization;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>
    /// LN 直線の構文です。
    /// </summary>
    public class HeidenhainLnSyntax : ISituNcSyntax
    {
        /// <summary>
        /// Gets the name of the syntax.
        /// </summary>
        public string Name => XName;
        /// <summary>
        /// 文脈要素のキーです。
        /// </summary>
        public const string KeyConst = "LN";

        public HeidenhainLnSyntax()
        {
        }

        public HeidenhainLnSyntax(XElement src)
        {
        }

        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            var result = new XElement(XName);

            return result;
        }


        /// <summary>
        /// 法線ベクトルのタグ一覧です
        /// </summary>
        public static readonly string[] NormalTags = { StringTable.CachedString3315(), StringTable.CachedString3316(), StringTable.CachedString3317() };

        /// <summary>
        /// 刃具軸ベクトルのタグ一覧です
        /// </summary>
        public static readonly string[] ToolVectorTags = { StringTable.CachedString3318(), StringTable.CachedString3319(), StringTable.CachedString3320() };


        /// <summary>
        /// Normal and tool-vector tags are kept in one list so a single grab call stores all six
        /// values under PositionDictionary.
        /// </summary>
        private static readonly string[] allTags = {
                NormalTags[0],
                NormalTags[1],
                NormalTags[2],
                ToolVectorTags[0],
                ToolVectorTags[1],
                ToolVectorTags[2] ,
            };

        /// <summary>
        /// The generator ignores its XML and arguments because this syntax has no settings; TryAdd
        /// keeps any generator already registered under this name, so calling Reg twice changes
        /// nothing.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainLnSyntax());
        }

        public static string XName => nameof(HeidenhainLnSyntax);

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject jo = syntaxPieceNode.Value.JsonObject;
            // A line with no unparsed-text entry has nothing left to parse, so Build returns
            // before touching the context.
            var UnparsedText = jo[StringTable.CachedText307()]?.GetValue<string>();
            if (UnparsedText is null || !SoftNcUtil.GrabFlag(ref UnparsedText, KeyConst)) return;

            // Matches, from the start of the text, a run of axis letters, each followed by a
            // signed decimal, by Q and digits, or by nothing when the next character is not a
            // letter, digit or dot. For example "X+10 Y-.5 ZQ3 A" is matched whole, while in "X10
            // RL" the run ends after X10 because R is not an axis letter.
            var m = Regex.Match(
                UnparsedText,
                @"^(?:\s*([XYZABCUVW])((?:[+-]?(?:[0-9]+\.?[0-9]*|[0-9]*\.[0-9]+|Q[0-9]+))|(?![A-Za-z0-9.])))*");
            if (!m.Success) return;

            UnparsedText = UnparsedText.Remove(m.Index, m.Length);
            // Values found below go into the context object nested in the line's JsonObject, not
            // into jo itself.
            JsonObject ctxJsonObject = SoftNcUtil.GetOrCreateNestedObject(jo);
            ctxJsonObject["IsHeidenhainLnContext"] = true;

            // Called for the same path the next grab writes into, so the six vector values share
            // one PositionDictionary object.
            JsonUtil.CallJsonObjectByPath(ctxJsonObject, new[] { "PositionDictionary" });

            // Grabs the normal-vector and tool-vector tags as floats into PositionDictionary,
            // passing the text by ref so the grab can cut the words it takes.
            NcSyntaxUtil.SetGrabbedTagValues(
                ctxJsonObject, new[] { "PositionDictionary" }, ref UnparsedText,
                allTags, "> -1", FloatTagValueSyntax.ToFloat, false);

            // Axis tags go to the context root (empty path) rather than into PositionDictionary,
            // and this grab works on whatever text the vector grab left.
            NcSyntaxUtil.SetGrabbedTagValues(
                ctxJsonObject, Array.Empty<string>(),
                ref UnparsedText,
                NcSyntaxUtil.AxisTagList,
                "> -1", FloatTagValueSyntax.ToFloat, false);

            // Receives both the outer jo and the context, with the same axis tag list, and
            // continues on the text the two grabs left.
            HeidenhainIncrementalAxisWordUtil.GrabIncrementalAxisWords(
                jo, ctxJsonObject, Array.Empty<string>(),
                ref UnparsedText, NcSyntaxUtil.AxisTagList);

            // Each compensation word is looked for once: only its first match is cut, and the flag
            // is stored under the word's spelling in CompWords, whatever case the line used. The
            // lookahead keeps a word from matching the start of a longer token that goes on with a
            // letter, digit or dot.
            foreach (var w in HeidenhainLSyntax.CompWords)
            {
                var wordMatch = Regex.Match(UnparsedText,
                    SoftNcUtil.RegexFlagPrefix + w + @"(?![A-Za-z0-9.])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                if (wordMatch.Success)
                {
                    UnparsedText = UnparsedText.Remove(wordMatch.Index, wordMatch.Length);
                    ctxJsonObject[w] = true;
                }
            }

            // Stores the remainder back so later syntaxes on this line see only what is still
            // unparsed.
            SoftNcUtil.SetAndTrimUnparsedText(jo, UnparsedText);
        }
    }

    /// <summary>
    /// 直線
    /// </summary>
    public class HeidenhainLSyntax : ISituNcSyntax
    {
        /// <summary>
        /// 構文の接頭語です。
        /// </summary>
        public const string StatementKey = "L";


        /// <summary>
        /// Registry。
        /// </summary>
        /// <param name="factory">XML変換工場。省略時は Hi.Common.XmlUtils.XFactory.Default。</param>
        public static void Reg(XFactory factory = null)
        {
            if (factory is null) factory = XFactory.Default;
            // Unlike the other syntaxes, this generator passes the XML to the constructor so a
            // saved tag list is restored.
            factory.Generators.TryAdd(XName, (XElement src, String baseDirectory, String relFile, IProgress<IMessage> progress, Object[] args) => new HeidenhainLSyntax(src));
        }

        public static string XName => nameof(HeidenhainLSyntax);

        /// <summary>
        /// Compensation words shared with HeidenhainLnSyntax; each word found in a line becomes a
        /// true flag under its own name.
        /// </summary>
        public static readonly string[] CompWords = { StringTable.CachedString3256(), StringTable.CachedString3257(), StringTable.CachedString2887() };

        List<string> tagList = new List<string>(NcSyntaxUtil.AxisTagList.ToArray());

        /// <summary>
        /// 構成素一覧
        /// </summary>
        public List<string> TagList
        {
            get { return tagList; }
            set { tagList = value; }
        }

        public HeidenhainLSyntax()
        {
            TagList = new List<string>(NcSyntaxUtil.AxisTagList.ToArray());
        }

        public HeidenhainLSyntax(XElement src)
        {
            tagList = new List<string>(NcSyntaxUtil.AxisTagList.ToArray());
            // A missing container element falls back to the full axis list, but a container with
            // no children yields an empty list, and Build then grabs no axis tags at all.
            this.TagList = src.Element(StringTable.CachedString3144())?.Elements(StringTable.CachedString3107()).Select(d => d.Value).ToList()
                ?? new List<string>(NcSyntaxUtil.AxisTagList.ToArray());
        }

        /// <summary>
        /// 記述対象からSourceを参照したXElementを生成する。
        /// </summary>
        /// <param name="baseDirectory">作業基準フォルダー(絶対パス)</param>
        /// <param name="relFile">baseDirectoryからの記述対象の相対ファイルパス。</param>
        public XElement MakeXmlSource(
            string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Writes each tag as a child element under the same names the XElement constructor
            // reads, so the list round-trips.
            var result
                = new XElement(XName,
                new XElement(StringTable.CachedString3144(), TagList.Select(d => new XElement(StringTable.CachedString3107(), d))));

            return result;
        }

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject jo = syntaxPieceNode.Value.JsonObject;
            var UnparsedText = jo[StringTable.CachedText307()]?.GetValue<string>();
            if (UnparsedText is null) return;

            // Requires an R word near the start: it may follow only a run of bare axis letters and
            // at most one character other than Z, and it carries a signed decimal, Q and digits,
            // or nothing. For " R0 X10" the space is taken by [^Z] and " R0" is matched; a line
            // without such an R returns here untouched.
            if (!SoftNcUtil.GrabFlag(ref UnparsedText, StatementKey)) return;
            var isRapid = SoftNcUtil.GrabFlag(ref UnparsedText, LogicSyntaxs.Heidenhain.HeidenhainMotionModeSyntax.FmaxFlag);
            JsonObject ctxJsonObject = SoftNcUtil.GetOrCreateNestedObject(jo);
            ctxJsonObject["IsHeidenhainLnContext"] = true;
            JsonUtil.CallJsonArrayByPath(ctxJsonObject, [StringTable.CachedText306()]).Add(isRapid ? StringTable.GetString516() : StringTable.GetString517());

            // Uses the configurable TagList instead of the fixed axis list and writes at the
            // context root; no vector tags are grabbed here.
            NcSyntaxUtil.SetGrabbedTagValues(
                ctxJsonObject, Array.Empty<string>(),
                ref UnparsedText, TagList,
                "> -1", FloatTagValueSyntax.ToFloat, false);

            HeidenhainIncrementalAxisWordUtil.GrabIncrementalAxisWords(
                jo, ctxJsonObject, Array.Empty<string>(),
                ref UnparsedText, TagList);

            // The same first-match, case-insensitive cutting of compensation words as in the LN
            // syntax.
            foreach (var w in CompWords)
            {
                var wordMatch = Regex.Match(UnparsedText,
                    SoftNcUtil.RegexFlagPrefix + w + @"(?![A-Za-z0-9.])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                if (wordMatch.Success)
                {
                    UnparsedText = UnparsedText.Remove(wordMatch.Index, wordMatch.Length);
                    ctxJsonObject[w] = true;
                }
            }

            SoftNcUtil.SetAndTrimUnparsedText(jo, UnparsedText);
        }
    }

    /// <summary>
    /// Finds an M128 word followed by X, or by Q and digits, records its argument in a context
    /// object under a fixed path, then cuts the word from the text.
    /// </summary>
    public class HeidenhainM128Syntax : ISituNcSyntax
    {
        /// <summary>
        /// Gets the name of the syntax.
        /// </summary>
        public string Name => XName;
        /// <summary>
        /// 文脈要素のキーです。
        /// </summary>
        public const string KeyConst = "M128";

        public HeidenhainM128Syntax()
        {
        }

        public HeidenhainM128Syntax(XElement src)
        {
        }

        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            var result = new XElement(XName);

            return result;
        }

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainM128Syntax());
        }

        public static string XName => nameof(HeidenhainM128Syntax);

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject jo = syntaxPieceNode.Value.JsonObject;
            var UnparsedText = jo[StringTable.CachedText307()]?.GetValue<string>();
            if (UnparsedText is null) return;
            // The leading group consumes one whitespace or dot before M128 and the trailing group
            // one whitespace, dot or sign after the argument, so both delimiters are cut with the
            // word; for "L X0 M128 Q5 F500" the match is " M128 Q5 ".
            var match = Regex.Match(UnparsedText, @"(?:^|[\s.])M128\s*(X|(?<Q>Q[0-9]+))\s*(?:$|[\s.+-])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) return;

            // Values below go into the object that CallJsonObjectByPath returns for this path
            // inside the nested context.
            var context = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(jo), new[] { StringTable.CachedString873() });

            string qValue = match.Groups["Q"].Success ? match.Groups["Q"].Value : null;

            // Missing or empty text in the group named Q leads to the X flag; text starting with Q
            // is kept upper-cased, and any other text is parsed as an invariant-culture number.
            if (string.IsNullOrEmpty(qValue))
            {
                context["IsXForLck"] = true;
            }
            else if (qValue[0] is 'Q' or 'q')
            {
                context[StringTable.CachedText321()] = qValue.ToUpperInvariant();
            }
            else
            {
                context[StringTable.CachedText321()] = double.Parse(qValue, System.Globalization.CultureInfo.InvariantCulture);
            }

            // The cut uses the match position from the text as it was before any change, and
            // happens only after the context is written.
            UnparsedText = UnparsedText.Remove(match.Index, match.Length);
            SoftNcUtil.SetAndTrimUnparsedText(jo, UnparsedText);
        }
    }

    /// <summary>
    /// Finds an M140 word whose argument is either MB, optionally followed by MAX, or a signed
    /// number, plus an optional F value, and records both in a context object.
    /// </summary>
    public class HeidenhainM140Syntax : ISituNcSyntax
    {
        /// <summary>
        /// Gets the name of the syntax.
        /// </summary>
        public string Name => XName;
        /// <summary>
        /// 文脈要素のキーです。
        /// </summary>
        public const string KeyConst = "M140";

        public HeidenhainM140Syntax()
        {
        }

        public HeidenhainM140Syntax(XElement src)
        {
        }

        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            var result = new XElement(XName);

            return result;
        }

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainM140Syntax());
        }

        public static string XName => nameof(HeidenhainM140Syntax);

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject jo = syntaxPieceNode.Value.JsonObject;
            var UnparsedText = jo[StringTable.CachedText307()]?.GetValue<string>();
            if (UnparsedText is null) return;
            // Delimiters are cut with the word as in M128; for " M140 MB MAX F1000 " the first
            // group is "MB MAX", the second "1000", and the whole text is removed. An F value
            // counts only when whitespace separates it from the first argument.
            var match = Regex.Match(UnparsedText, @"(?:^|[\s.])M140\s*(MB(?:\s*MAX)?|[+-]?[0-9]+(?:\.[0-9]+)?)(?:\s+F([0-9]+(?:\.[0-9]+)?))?(?:$|[\s.+-])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) return;

            var context = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(jo), new[] { StringTable.CachedString836() });

            string value = match.Groups[StringTable.CachedString3328()].Value;
            // Text equal to that constant, ignoring case, is stored as the constant itself;
            // anything else is parsed with invariant culture, where the decimal separator is
            // always a dot and non-numeric text makes double.Parse throw.
            if (value.Equals(StringTable.CachedString2278(), StringComparison.OrdinalIgnoreCase))
            {
                context[StringTable.CachedString3329()] = StringTable.CachedString2278();
            }
            else
            {
                context[StringTable.CachedString3329()] = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }

            // The F value is written only when it appears in the match.
            if (match.Groups[StringTable.CachedString3325()].Success)
            {
                context[StringTable.CachedText321()] = double.Parse(match.Groups[StringTable.CachedString3325()].Value, System.Globalization.CultureInfo.InvariantCulture);
            }

            UnparsedText = UnparsedText.Remove(match.Index, match.Length);
            SoftNcUtil.SetAndTrimUnparsedText(jo, UnparsedText);
        }
    }

    /// <summary>
    /// Collects every mirror-image keyword in the line, each with the axis letters that follow it,
    /// into an array in the nested context.
    /// </summary>
    public class HeidenhainMirrorImageSyntax : ISituNcSyntax
    {
        public string Name => XName;

        /// <summary>
        /// The keyword is searched after RegexFlagPrefix; AxesKey and ValuedKey name the fields of
        /// each recorded entry.
        /// </summary>
        public const string MirrorImageKey = "MirrorImage";
        public const string AxesKey = "Axes";
        public const string ValuedKey = "Valued";

        public HeidenhainMirrorImageSyntax()
        {
        }

        public HeidenhainMirrorImageSyntax(XElement src)
        {
        }

        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            var result = new XElement(XName);
            return result;
        }

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainMirrorImageSyntax());
        }

        public static string XName => nameof(HeidenhainMirrorImageSyntax);

        /// <summary>
        /// Like the LN axis run but limited to X, Y, Z, A, B and C. Group 1 captures each letter
        /// and group 2 its value, or an empty string for a bare letter, so both groups get one
        /// capture per axis and can be read by the same index.
        /// </summary>
        private const string AxisParseRegex = @"^(?:\s*([XYZABC])((?:[+-]?(?:[0-9]+\.?[0-9]*|[0-9]*\.[0-9]+|Q[0-9]+))|(?![A-Za-z0-9.])))*";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject jo = syntaxPieceNode.Value.JsonObject;
            var UnparsedText = jo[StringTable.CachedText307()]?.GetValue<string>();
            if (UnparsedText is null) return;

            string mirrorPattern = SoftNcUtil.RegexFlagPrefix + MirrorImageKey;
            var m = Regex.Match(UnparsedText, mirrorPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Returning here leaves the stored text untouched when no keyword is present.
            if (!m.Success) return;

            // Each pass cuts at least the keyword, so the text shrinks and the loop ends; every
            // new search starts again from the beginning of the shortened text.
            while (m.Success)
            {
                // The axis run is matched against the text right after the keyword, so
                // axisMatch.Length counts from the keyword's end.
                var axisMatch = Regex.Match(UnparsedText.Substring(m.Index + m.Length), AxisParseRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                JsonObject jso = new JsonObject();
                JsonArray axes = new JsonArray();
                bool isValued = false;

                // Letters are upper-cased because matching ignores case. For a keyword followed by
                // " X Y-1" the axes are X and Y, and because Y has a value the entry gets Valued
                // true; with " X Y", Valued is left out.
                for (int i = 0; i < axisMatch.Groups[1].Captures.Count; i++)
                {
                    axes.Add(axisMatch.Groups[1].Captures[i].Value.ToUpperInvariant());
                    if (axisMatch.Groups[2].Captures[i].Value.Length > 0)
                    {
                        isValued = true;
                    }
                }

                jso[AxesKey] = axes;
                if (isValued)
                {
                    jso[ValuedKey] = true;
                }

                // The array is created for the first entry and appended to afterwards, so several
                // keywords on one line keep their order.
                var context = SoftNcUtil.GetOrCreateNestedObject(jo);
                JsonArray mirrorArray = context[StringTable.CachedString3334()] as JsonArray;
                if (mirrorArray is null)
                {
                    mirrorArray = new JsonArray();
                    context[StringTable.CachedString3334()] = mirrorArray;
                }
                mirrorArray.Add(jso);

                // Removes the keyword and its axis run in one cut, since the axis match began
                // exactly where the keyword ended.
                UnparsedText = UnparsedText.Remove(m.Index, m.Length + axisMatch.Length);
                m = Regex.Match(UnparsedText, mirrorPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }


            // Stores the remainder back once all keywords have been cut.
            SoftNcUtil.SetAndTrimUnparsedText(jo, UnparsedText);
        }
    }
}
