/*
 * Two rule classes pull tag assignments and tag values out of the unparsed text held in a syntax
 * piece's JSON object. Each can be built from an XML element through a factory generator added by
 * its Reg method, or directly from code, and MakeXmlSource writes the same child elements back.
 * Build reads the unparsed text, extracts matches with NcSyntaxUtil, records them under
 * CategoryPath through a virtual converter hook, and then stores the shortened text.
 * FloatTagValueSyntax reuses the value rule and only overrides that hook so that numeric text is
 * recorded as a double.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>
    /// 変数代入文の構文クラス
    /// </summary>
    public class TagAssignmentSyntax : ISituNcSyntax, IMakeXmlSource
    {
        #region 定数

        /// <summary>ツリー上の変数代入のためのキー</summary>
        public const string AssignmentsKey = "Assignments";

        /// <summary>
        /// Registers a generator that builds this rule from an XML element named XName; the
        /// baseDirectory, relFile, progress and args arguments are ignored.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            // With no factory given, the generator goes into the shared XFactory.Default.
            if( factory == null)
                factory = XFactory.Default;
            // TryAdd keeps an existing generator for the same name, so calling Reg again leaves
            // the first registration in place and does not throw.
            factory.Generators.TryAdd(XName, (XElement src, string baseDirectory, string relFile, IProgress<Hi.Common.Messages.IMessage> progress, object[] args) => new TagAssignmentSyntax(src));
            factory.Generators.TryAdd(nameof(TagAssignmentSyntax), factory.Generators[XName]);
        }

        /// <summary>XML上の要素名</summary>
        public static string XName => StringTable.CachedString3143();

        /// <summary>
        /// 代入先としてのツリーエントリのパス（カテゴリのパス）の既定パス
        /// </summary>
        public static IReadOnlyList<string> DefaultCategoryPath => defaultCategoryPath;

        /// <summary>
        /// Shared default path. Both constructors copy it into a new List, so editing an instance's
        /// CategoryPath never changes this array.
        /// </summary>
        private static readonly IReadOnlyList<string> defaultCategoryPath = new string[] { StringTable.CachedString3123() };

        /// <summary>XML記述用の文字列への参照により構築する場合</summary>
        public TagAssignmentSyntax(XElement src)
        {
            // パス
            XElement pathXml = src.Element(StringTable.CachedString3106());
            // A missing path element gives a copy of DefaultCategoryPath. A path element with no
            // children gives an empty list, so the two cases differ.
            CategoryPath = pathXml == null
                ? new List<string>(DefaultCategoryPath)
                : pathXml.Elements(StringTable.CachedString3107()).Select(d => d.Value).ToList();

            // タグのリスト
            TagList = src.Element(StringTable.CachedString3144())?.Elements(StringTable.CachedString3107()).Select(d => d.Value).ToList()
                ?? [];

            // 変数接頭辞
            VarPrefix = src.Element(StringTable.CachedString3135())?.Value;

            // 終端語リスト
            TerminateWords = src.Element(StringTable.CachedString3114())?.Elements(StringTable.CachedString3107()).Select(d => d.Value).ToList()
                ?? [];

            // 右辺式の方言
            _ = Enum.TryParse(src.Element(StringTable.CachedString3117())?.Value, out NcExpressionDialect dialect);
            // Enum.TryParse leaves the enum's zero value when the element is missing or its text
            // does not match a member name or number, so a bad dialect silently becomes the
            // default.
            RhsDialect = dialect;
        }

        /// <summary>XML を作成する</summary>
        public virtual XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(GetType().Name,
                new XElement(StringTable.CachedString3106(), CategoryPath.Select(d => new XElement(StringTable.CachedString3107(), d))),
                new XElement(StringTable.CachedString3144(), TagList.Select(d => new XElement(StringTable.CachedString3107(), d))),
                new XElement(StringTable.CachedString3135(), VarPrefix),
                new XElement(StringTable.CachedString3114(), TerminateWords.Select(d => new XElement(StringTable.CachedString3107(), d))),
                new XElement(StringTable.CachedString3117(), RhsDialect.ToString())
                );
        #endregion

        #region プロパティ

        /// <summary>カテゴリのパス</summary>
        public List<string> CategoryPath { get; set; }
        /// <summary>タグのリスト</summary>
        public List<string> TagList { get; set; }
        /// <summary>変数接頭辞</summary>
        public string VarPrefix { get; set; }
        /// <summary>終端語リスト</summary>
        public List<string> TerminateWords { get; set; }
        /// <summary>右辺式の方言</summary>
        public NcExpressionDialect RhsDialect { get; set; }

        #endregion

        #region コンストラクタ

        /// <summary>カテゴリのパス、タグのリストと、代入される変数の形式を与えてオブジェクトを構築する場合</summary>
        /// <param name="categoryPath">カテゴリのパス</param>
        /// <param name="tags">入力となるタグ</param>
        /// <param name="varPrefix">代入される変数</param>
        /// <param name="terminateWords">終端語リスト</param>
        public TagAssignmentSyntax(
            IEnumerable<string> categoryPath,
            IEnumerable<string> tags,
            string varPrefix,
            IEnumerable<string> terminateWords = null)
        {
            // A null categoryPath falls back to a copy of DefaultCategoryPath, the same as the XML
            // constructor does when the path element is absent.
            CategoryPath = new List<string>(categoryPath ?? DefaultCategoryPath);
            // The tags are copied, so later changes to the caller's sequence do not reach TagList.
            TagList = new List<string>(tags);
            // The prefix is passed unchanged to NcSyntaxUtil.GrabTagAssignment in Build.
            VarPrefix = varPrefix;
            // TerminateWords is never null after construction. Build passes null instead of the
            // list when it is empty, so an empty list and no terminate words mean the same thing.
            TerminateWords = terminateWords != null ? new List<string>(terminateWords) : new List<string>();
        }

        /// <summary>ISituNcSyntax.Name を反映する</summary>
        public string Name => GetType().Name;

        #endregion

        #region メソッド

        /// <summary>代入される側の設定テキストを jsonNode 化する。必要に応じてオーバーライドし、特別な型を反映する</summary>
        protected virtual JsonNode ToAssignmentJsonNode(string setup) => setup;

        /// <summary>派生クラスの接頭部を判定して除去する。必要に応じてオーバーライドし、条件を付加する</summary>
        /// <returns>除去できない場合 false</returns>
        protected virtual bool TryStripPrefix(ref string unparsedText) => true;

        /// <summary>構文片に対する、この代入構文の実体化（ビルド と 確定）</summary>
        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            // Build works in place on the piece's JsonObject. Both the recorded values and the
            // shortened text go back into it.
            JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;

            // 残りのソフトNCの文字列を取得
            string unparsedText = jsonObject[StringTable.CachedText307()]?.GetValue<string>();
            // A piece without unparsed text, or with a null value there, is left untouched.
            if (unparsedText is null) return;

            // 派生クラスの接頭部を判定して除去する
            if (!TryStripPrefix(ref unparsedText))
                return;

            // 変数代入: タグ変数 = 値（抽出のみ。記録は共通 util に委ねる）
            List<TagValue> list = NcSyntaxUtil.GrabTagAssignment(
                ref unparsedText, TagList, VarPrefix, TerminateWords.Count > 0 ? TerminateWords : null,
                NcExpressionDialectUtil.MakePrefixParser(RhsDialect));
            // With no matches, the method returns before creating the nested object or rewriting
            // the text. The piece stays exactly as it was, including any prefix that
            // TryStripPrefix removed from the local copy.
            if (!list.Any())
                return;

            // 代入を共通 util で記録する
            NcSyntaxUtil.SetTagValues(
                SoftNcUtil.GetOrCreateNestedObject(jsonObject), CategoryPath, list, ToAssignmentJsonNode);

            // 残りを再格納する
            SoftNcUtil.SetAndTrimUnparsedText(jsonObject, unparsedText);
        }

        #endregion
    }

    /// <summary>
    /// 変数値記述文の構文クラス
    /// </summary>
    public class TagValueSyntax : ISituNcSyntax, IMakeXmlSource
    {
        #region 定数

        /// <summary>
        /// Registers a generator under this class's XName. FloatTagValueSyntax hides this method
        /// with its own, so each class must be registered separately.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            // With no factory given, registration goes to XFactory.Default.
            if( factory == null)
                factory = XFactory.Default;
            // As with the assignment rule, TryAdd ignores a second registration for the same name.
            factory.Generators.TryAdd(XName, (XElement src, string baseDirectory, string relFile, IProgress<Hi.Common.Messages.IMessage> progress, object[] args) => new TagValueSyntax(src));
        }

        /// <summary>XML上の要素名</summary>
        public static string XName => StringTable.CachedString3145();

        #endregion

        #region プロパティ

        /// <summary>タグ変数</summary>
        public string VariableTag { get; set; }
        /// <summary>カテゴリのパス</summary>
        public List<string> CategoryPath { get; set; }
        /// <summary>タグのリスト</summary>
        public List<string> TagList { get; set; }
        /// <summary>等号形式の記述を識別する場合</summary>
        public bool AllowEqualsForm { get; set; }
        /// <summary>値の範囲に空白を許容する場合</summary>
        public bool AllowSpacedValue { get; set; }
        /// <summary>文字列表現において右辺式の方言</summary>
        public NcExpressionDialect RhsDialect { get; set; }

        #endregion

        #region コンストラクタ

        /// <summary>XML記述用の文字列への参照により構築する場合</summary>
        public TagValueSyntax(XElement src)
        {
            // タグ変数
            VariableTag = src.Element(StringTable.CachedString3146())?.Value;

            // カテゴリのパス
            CategoryPath = src.Element(StringTable.CachedString3106())?.Elements(StringTable.CachedString3107()).Select(d => d.Value).ToList()
                ?? [];

            // タグのリスト
            TagList = src.Element(StringTable.CachedString3144())?.Elements(StringTable.CachedString3107()).Select(d => d.Value).ToList()
                ?? [];

            // 等号形式の記述を識別する場合
            AllowEqualsForm = bool.TryParse(src.Element(StringTable.CachedString3147())?.Value, out bool allowEqualsForm) && allowEqualsForm;

            // 値の範囲に空白を許容する場合
            AllowSpacedValue = bool.TryParse(src.Element(StringTable.CachedString3148())?.Value, out bool allowSpacedValue) && allowSpacedValue;

            // 右辺式の方言
            _ = Enum.TryParse(src.Element(StringTable.CachedString3117())?.Value, out NcExpressionDialect dialect);
            // The dialect is used only by the equals-form grab in Build, through MakePrefixParser.
            // An unreadable value falls back to the enum's zero value.
            RhsDialect = dialect;
        }

        /// <summary>XML を作成する</summary>
        public virtual XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(GetType().Name,
                new XElement(StringTable.CachedString3146(), VariableTag),
                new XElement(StringTable.CachedString3106(), CategoryPath.Select(d => new XElement(StringTable.CachedString3107(), d))),
                new XElement(StringTable.CachedString3144(), TagList.Select(d => new XElement(StringTable.CachedString3107(), d))),
                new XElement(StringTable.CachedString3147(), AllowEqualsForm),
                new XElement(StringTable.CachedString3148(), AllowSpacedValue),
                new XElement(StringTable.CachedString3117(), RhsDialect.ToString())
                );
        /// <summary>カテゴリのパス、タグのリストと、許容設定を与えてオブジェクトを構築する場合</summary>
        /// <param name="categoryPath">カテゴリのパス</param>
        /// <param name="tags">入力となるタグ</param>
        /// <param name="variableTag">受け手となる変数</param>
        public TagValueSyntax(
            IEnumerable<string> categoryPath, IEnumerable<string> tags,
            string variableTag)
        {
            // Unlike TagAssignmentSyntax, there is no default path here: categoryPath is copied as
            // given. The XML constructor likewise gives an empty list when the element is absent.
            CategoryPath = new List<string>(categoryPath);
            // TagList is a copy of the given tags, so the caller's sequence can change later
            // without effect.
            TagList = new List<string>(tags);
            // This constructor leaves AllowEqualsForm and AllowSpacedValue false and RhsDialect at
            // its zero value, so Build only tries the form without an equals sign until those are
            // set.
            VariableTag = variableTag;
        }

        /// <summary>名称</summary>
        public string Name => GetType().Name;

        #endregion

        #region メソッド

        /// <summary>受け渡しの値の設定を jsonNode 化する。必要に応じてオーバーライドし、特別な型を反映する</summary>
        protected virtual JsonNode ToValueJsonNode(string setup) => setup;

        /// <summary>構文片への構文構築を行い、値を設定する</summary>
        /// <param name="syntaxPieceNode">構文片</param>
        /// <param name="ncDependencyList">構文から生じた依存関係表</param>
        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            // The JsonObject is both the source of the text and the target for the recorded
            // values.
            JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;

            // Reads the same unparsed-text key that TagAssignmentSyntax reads, so both rules
            // consume one shared remainder.
            string unparsedText = jsonObject[StringTable.CachedText307()]?.GetValue<string>();
            // No unparsed text means nothing to parse.
            if (unparsedText is null) return;

            // 変数値記述(等号形式)
            List<TagValue> list = AllowEqualsForm ? NcSyntaxUtil.GrabTagEqualsValue(
                ref unparsedText, TagList, NcExpressionDialectUtil.MakePrefixParser(RhsDialect)) : new();

            // 変数値記述(等号の無い形式)
            list.AddRange(NcSyntaxUtil.GrabTagValue(
                ref unparsedText, TagList, VariableTag, AllowSpacedValue));

            // Both grabs take the text by ref. The form without an equals sign therefore scans
            // only what the equals form left, and the list holds equals-form results first. With
            // nothing found in either form, the tree and text stay unchanged.
            if (!list.Any())
                return;

            // 共通 util が記録する
            NcSyntaxUtil.SetTagValues(
                SoftNcUtil.GetOrCreateNestedObject(jsonObject), CategoryPath, list, ToValueJsonNode);

            // 残り文字列は保持させる
            SoftNcUtil.SetAndTrimUnparsedText(jsonObject, unparsedText);
        }

        #endregion
    }

    /// <summary>浮動小数点数の識別に特化した変数値記述文の構文クラス</summary>
    public class FloatTagValueSyntax : TagValueSyntax
    {
        #region 定数

        /// <summary>
        /// The new modifier hides TagValueSyntax.Reg. Calling the base Reg never registers this
        /// class, and this one never registers the base.
        /// </summary>
        public static new void Reg(XFactory factory = null)
        {
            // With no factory given, registration goes to XFactory.Default.
            if( factory == null)
                factory = XFactory.Default;
            // The generator builds a FloatTagValueSyntax through the base XML constructor, so its
            // XML reads the same child elements as TagValueSyntax under a different element name.
            factory.Generators.TryAdd(XName, (XElement src, string baseDirectory, string relFile, IProgress<Hi.Common.Messages.IMessage> progress, object[] args) => new FloatTagValueSyntax(src));
            factory.Generators.TryAdd(nameof(FloatTagValueSyntax), factory.Generators[XName]);
        }
        /// <summary>XML上の要素名</summary>
        public static new string XName => StringTable.GetString4358();

        /// <summary>Written under <see cref="XName"/>, the name its generator reads.</summary>
        public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        { var src = base.MakeXmlSource(baseDirectory, relFile, exhibitionOnly); src.Name = XName; return src; }

        /// <summary>A signed decimal number, as a regular expression.</summary>
        public const string RegexString = @"[+-]?(?:\d+\.?\d*|\.\d+)";

        #endregion

        #region コンストラクタ

        /// <summary>XML記述用の文字列への参照により構築する場合</summary>
        public FloatTagValueSyntax(XElement src) : base(src) { }

        /// <summary>カテゴリのパス、タグのリストと、許容設定を与えてオブジェクトを構築する場合</summary>
        /// <param name="categoryPath">カテゴリのパス</param>
        /// <param name="tags">入力となるタグ</param>
        /// <param name="variableTag">受け手となる変数</param>
        public FloatTagValueSyntax(
            IEnumerable<string> categoryPath, IEnumerable<string> tags,
            string variableTag)
            : base(categoryPath, tags, variableTag) { }

        #endregion

        #region メソッド

        /// <summary>浮動小数点数を JsonNode にする，もしくは無効な場合 <paramref name="setup"/> を反映する</summary>
        public static JsonNode ToFloat(string setup)
        {
            // Parses with NumberStyles.Float and the invariant culture. For example, "12.5" gives
            // 12.5, "-3" gives -3, and "1e3" gives 1000, while "1,5" or text with letters fails
            // because thousands separators are not allowed.
            if (!double.TryParse(
                setup, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                return setup;
            // The double converts implicitly to a JsonValue, so the tree holds a number instead of
            // text. On failure, the original string is kept, so no value is lost.
            return value;
        }

        /// <summary><see cref="TagValueSyntax.ToValueJsonNode"/> に対し、値の反映を浮動小数点数への変換（<see cref="ToFloat"/> メソッド）に変更</summary>
        protected override JsonNode ToValueJsonNode(string setup)
            => ToFloat(setup);

        #endregion
    }
}
