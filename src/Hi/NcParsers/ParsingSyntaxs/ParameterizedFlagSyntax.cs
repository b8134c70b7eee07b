/*
 * Reads code words that carry parameters out of the unparsed text of an NC syntax piece and stores
 * their parameters as JSON. Build finds each code word with a regex built from CodePrefixes and
 * the alias keys, cuts the text at the first terminate word, grabs tag/value pairs, converts each
 * value by the kind of its prefix, and puts them under CategoryPath in an object keyed by the
 * code. The code word and the grabbed parameters leave the text, and the rest is written back as
 * unparsed text. Both regexes are cached per instance and rebuilt only when their pattern string
 * changes.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Syntaxs;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs;

/// <summary>
/// 파라미터화 부호어 구문 - 부호어 뒤에 붙은 매개변수들을 읽어,
/// <see cref="CategoryPath"/> 아래에 부호어를 키로 하는 JsonObject 로 싣는다.
/// 읽힌 글자는 미해석 글자에서 빠진다.
/// </summary>
public class ParameterizedFlagSyntax : ISituNcSyntax, IMakeXmlSource
{
    /// <summary>
    /// Both cached regexes use these options, so code words and terminate words match
    /// case-insensitively.
    /// </summary>
    private const RegexOptions CacheRegexOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    public static void Reg(XFactory? factory = null)
    {
        // TryAdd keeps any generator already registered under XName, so calling Reg again does
        // nothing.
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(
          XName, static (e, p, s, u, m) => new ParameterizedFlagSyntax(e));
    }

    public static string XName => NcSyntaxsBlock.ParameterizedFlagName;

    public ParameterizedFlagSyntax(XElement src)
    {
        // Any list element missing from the XML gives an empty list, and VarPrefix stays null if
        // its element is absent.
        CategoryPath = src.Element(NcSyntaxsBlock.CategoryPathName)?
          .Elements(NcSyntaxsBlock.StringName).Select(static e => e.Value)
          .ToList() ?? new();
        CodePrefixes = src.Element(NcSyntaxsBlock.CodePrefixesName)?
          .Elements(NcSyntaxsBlock.StringName).Select(static e => e.Value)
          .ToList() ?? new();
        // Every alias element needs the key attribute, or the key selector throws. Keys that
        // differ only in case collide in ToDictionary and throw.
        ParamGatedAliases = src.Element(NcSyntaxsBlock.AliasesName)?
          .Elements(NcSyntaxsBlock.AliasName)
          .ToDictionary(static e => e.Attribute(NcSyntaxsBlock.KeyName)!.Value, static e => e.Value,
            StringComparer.OrdinalIgnoreCase) ?? new(StringComparer.OrdinalIgnoreCase);
        ParamPrefixes = src.Element(NcSyntaxsBlock.ParamPrefixesName)?
          .Elements(NcSyntaxsBlock.StringName).Select(static e => e.Value)
          .ToList() ?? new();
        FloatParamPrefixes = src.Element(NcSyntaxsBlock.FloatParamPrefixesName)?
          .Elements(NcSyntaxsBlock.StringName).Select(static e => e.Value)
          .ToList() ?? new();
        IntParamPrefixes = src.Element(NcSyntaxsBlock.IntParamPrefixesName)?
          .Elements(NcSyntaxsBlock.StringName).Select(static e => e.Value)
          .ToList() ?? new();
        MillisecondsParamPrefixes = src.Element(NcSyntaxsBlock.MillisecondsParamPrefixesName)?
          .Elements(NcSyntaxsBlock.StringName).Select(static e => e.Value)
          .ToList() ?? new();
        VarPrefix = src.Element(NcSyntaxsBlock.VarPrefixName)?.Value;
        TerminateWords = src.Element(NcSyntaxsBlock.TerminateWordsName)?
          .Elements(NcSyntaxsBlock.StringName).Select(static e => e.Value)
          .ToList() ?? new();
    }

    /// <summary>
    /// Writes the same element names the XML constructor reads. The Aliases and
    /// MillisecondsParamPrefixes elements are left out when empty, because XElement skips null
    /// content. The other elements are always written, even when empty.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
      => new(XName,
        new XElement(NcSyntaxsBlock.CategoryPathName,
          CategoryPath.Select(static p => new XElement(NcSyntaxsBlock.StringName, p))),
        new XElement(NcSyntaxsBlock.CodePrefixesName,
          CodePrefixes.Select(static p => new XElement(NcSyntaxsBlock.StringName, p))),
        ParamGatedAliases.Count > 0
          ? new XElement(NcSyntaxsBlock.AliasesName, ParamGatedAliases.Select(
            static kv => new XElement(NcSyntaxsBlock.AliasName,
              new XAttribute(NcSyntaxsBlock.KeyName, kv.Key), kv.Value)))
          : null,
        new XElement(NcSyntaxsBlock.ParamPrefixesName,
          ParamPrefixes.Select(static p => new XElement(NcSyntaxsBlock.StringName, p))),
        new XElement(NcSyntaxsBlock.FloatParamPrefixesName,
          FloatParamPrefixes.Select(static p => new XElement(NcSyntaxsBlock.StringName, p))),
        new XElement(NcSyntaxsBlock.IntParamPrefixesName,
          IntParamPrefixes.Select(static p => new XElement(NcSyntaxsBlock.StringName, p))),
        MillisecondsParamPrefixes.Count > 0
          ? new XElement(NcSyntaxsBlock.MillisecondsParamPrefixesName,
            MillisecondsParamPrefixes.Select(static p =>
              new XElement(NcSyntaxsBlock.StringName, p)))
          : null,
        new XElement(NcSyntaxsBlock.VarPrefixName, VarPrefix),
        new XElement(NcSyntaxsBlock.TerminateWordsName,
          TerminateWords.Select(static p => new XElement(NcSyntaxsBlock.StringName, p))));

    /// <summary>
    /// 읽은 매개변수들이 저장되는 경로.
    /// </summary>
    public List<string> CategoryPath { get; set; }

    /// <summary>
    /// 매개변수를 갖는 부호어 글자들.
    /// </summary>
    public List<string> CodePrefixes { get; set; }

    /// <summary>
    /// 부호어 별칭 (키: 별칭, 값: 부호어).
    /// </summary>
    public Dictionary<string, string> ParamGatedAliases { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 매개변수 접두글자 - 값은 글자 그대로 실린다.
    /// </summary>
    public List<string> ParamPrefixes { get; set; }

    /// <summary>
    /// 실수로 읽는 매개변수 접두글자.
    /// </summary>
    public List<string> FloatParamPrefixes { get; set; } = new();

    /// <summary>
    /// 정수로 읽는 매개변수 접두글자.
    /// </summary>
    public List<string> IntParamPrefixes { get; set; } = new();

    /// <summary>
    /// 밀리초(ms)로 읽는 매개변수 접두글자.
    /// (소수점이 있는 값은 휴지 규칙에 따라 ms 로 바꾼다.)
    /// </summary>
    public List<string> MillisecondsParamPrefixes { get; set; } = new();

    /// <summary>
    /// 변수 접두글자.
    /// </summary>
    public string? VarPrefix { get; set; }

    /// <summary>
    /// 매개변수 읽기를 멈추는 낱말들 - 이 낱말부터 뒤는 매개변수로 읽지 않는다.
    /// </summary>
    public List<string> TerminateWords { get; set; }

    public ParameterizedFlagSyntax(
      IEnumerable<string> categoryPath, IEnumerable<string> codePrefixes, IEnumerable<string> paramPrefixes,
      string varPrefix, IEnumerable<string>? terminateWords = null)
    {
        // Each sequence is copied into a new list. ParamGatedAliases and the float, int and
        // milliseconds prefix lists keep their empty initializers.
        CategoryPath = new(categoryPath);
        CodePrefixes = new(codePrefixes);
        ParamPrefixes = new(paramPrefixes);
        VarPrefix = varPrefix;
        TerminateWords = terminateWords != null ? new(terminateWords) : new();
    }

    /// <summary>
    /// 모든 매개변수 접두글자
    /// </summary>
    IEnumerable<string> AllParamPrefix
      => ParamPrefixes.Concat(FloatParamPrefixes).Concat(IntParamPrefixes).Concat(MillisecondsParamPrefixes);

    /// <summary>
    /// Returns the same constant as XName.
    /// </summary>
    public string Name => NcSyntaxsBlock.ParameterizedFlagName;
    public void Build(
      LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
      List<INcDependency> ncDependencyList,
      NcDiagnosticProgress ncDiagnosticProgress)
    {
        // The piece must already carry a JsonObject; the null-forgiving access throws if it does
        // not.
        JsonObject jsonObject = syntaxPieceNode.Value.JsonObject!;
        string? textRemained = jsonObject[KeyOfJsonObject.unparsedText]?.GetValue<string>();
        if (textRemained == null)
        {
            return;
        }

        // The regex is rebuilt from the current CodePrefixes and alias keys, so edits to those
        // lists take effect on the next Build.
        Regex nbrCT = CompiledNumberCodeTail();
        Match match = nbrCT.Match(textRemained);
        if (match.Success == false)
        {
            return;
        }

        // Created only when the first code yields a stored parameter, so CategoryPath is never
        // added for text without results.
        JsonObject? parameterJobj = null;
        // Null when there are no terminate words; parameters then run to the end of the text.
        Regex? terminateRegex = CompiledTerminateRegex();

        while (match.Success)
        {
            string codeText = match.Groups[1].Value;
            // An alias is mapped to its target code, so its parameters are stored under that code.
            string code = GetCode(codeText, out bool paramGated);

            // Parameters are searched only after the matched code word.
            int paramStartIndex = match.Index + match.Length;
            string paramText = textRemained[paramStartIndex..];
            string terminatorText = KeyOfJsonObject.empty;
            if (terminateRegex != null)
            {
                Match termMatch = terminateRegex.Match(paramText);
                if (termMatch.Success)
                {
                    // The terminate word and everything after it are set aside so they are not
                    // read as parameters. They are appended again when the text is rebuilt.
                    terminatorText = paramText[termMatch.Index..];
                    paramText = paramText[..termMatch.Index];
                }
            }

            List<TagValue> tagValues = NcSyntaxUtil.GrabTagValue(
              ref paramText, AllParamPrefix, VarPrefix, false);
            // A code word with no parameters is left in the text, and the search moves past it.
            if (tagValues.Count == 0)
            {
                match = nbrCT.Match(textRemained, paramStartIndex);
                continue;
            }

            JsonObject paramJobj = new();
            foreach (TagValue tagValue in tagValues)
            {
                // Tags are upper-cased, so "p" and "P" give the same JSON key.
                string tag = tagValue.Tag.ToUpperInvariant();
                if (TryToValue(code, tag, tagValue.Value, syntaxPieceNode.Value,
                  ncDependencyList, ncDiagnosticProgress, out JsonNode? valueNode))
                {
                    paramJobj[tag] = valueNode;
                }
            }
            // When every value is refused (only the milliseconds conversion can refuse), the code
            // word stays in the text and the search resumes after it.
            if (paramJobj.Count == 0)
            {
                textRemained = textRemained[..paramStartIndex] + paramText + terminatorText;
                match = nbrCT.Match(textRemained, paramStartIndex);
                continue;
            }

            // The target object is looked up once per Build and reused for every later code.
            parameterJobj ??= JsonUtil.CallJsonObjectByPath(
              SoftNcUtil.GetOrCreateNestedObject(jsonObject), CategoryPath);
            // A code found twice in one piece overwrites its earlier entry.
            parameterJobj[code] = paramJobj;

            // Removes the code word and the grabbed parameters. Later text shifts into
            // match.Index, so the next search starts there.
            textRemained = textRemained[..match.Index] + paramText + terminatorText;
            match = nbrCT.Match(textRemained, match.Index);
        }

        // Runs even when nothing was stored, so the unparsed text is always written back through
        // SetAndTrimUnparsedText.
        SoftNcUtil.SetAndTrimUnparsedText(jsonObject, textRemained);
    }

    private RegexCacheEntry? NbrCTKey;
    private Regex CompiledNumberCodeTail()
    {
        // Longer alternatives come first, so that when both "G" and "GA" are configured, "GA" is
        // tried before "G" can match its first letter.
        IOrderedEnumerable<string> alternatives = CodePrefixes.Concat(ParamGatedAliases.Keys)
          .OrderByDescending(static a => a.Length);
        string body = $@"{SoftNcUtil.RegexFlagPrefix}{NcSyntaxsBlock.NbrCTGroup}" +
          string.Join(@"|", alternatives.Select(Regex.Escape)) + $@"){NcSyntaxsBlock.NbrCTTail}";
        // The cached regex is reused only while the generated pattern is identical. Any change to
        // the inputs creates a new entry.
        if (NbrCTKey != null && NbrCTKey.Pattern == body)
        {
            return NbrCTKey.Compiled;
        }
        Regex recompiledNbrCT = new(body, CacheRegexOptions);
        NbrCTKey = new(body, recompiledNbrCT);
        return recompiledNbrCT;
    }

    private RegexCacheEntry? TerminateKey;
    private Regex? CompiledTerminateRegex()
    {
        // With no terminate words, no terminator regex is built, and Build reads parameters to the
        // end of the text.
        if (TerminateWords.Count == 0)
        {
            return null;
        }
        // The pattern combines the two fixed suffixes, the terminate words and VarPrefix.
        // VarPrefix must be non-null whenever TerminateWords is non-empty, because it is escaped
        // here.
        string body = $@"{NcSyntaxsBlock.ParameterizedFlagMergingPerPar}" +
          string.Join(@"|", AlwaysFloatPrefixSuffix.Select(Regex.Escape)) + $@"){NcSyntaxsBlock.ParameterizedFlagMergingPerH}" +
          string.Join(@"|", TerminateWords.Select(Regex.Escape)) + $@"){NcSyntaxsBlock.RegexLocateNbrEGe}{Regex.Escape(VarPrefix!)}{NcSyntaxsBlock.RegexLocateNbrEGe}";
        if (TerminateKey != null && TerminateKey.Pattern == body)
        {
            return TerminateKey.Compiled;
        }
        Regex recompiledTerminateRegex = new(body, CacheRegexOptions);
        TerminateKey = new(body, recompiledTerminateRegex);
        return recompiledTerminateRegex;
    }

    /// <summary>
    /// These suffixes always go into the terminator pattern, whatever is configured.
    /// </summary>
    private static readonly string[] AlwaysFloatPrefixSuffix = [NcSyntaxsBlock.SuffixGA, NcSyntaxsBlock.SuffixIC];

    /// <summary>
    /// 별칭이면 해당 부호어를, 아니면 일치하는 <see cref="CodePrefixes"/> 항목(없으면 받은 글자)을 돌려준다.
    /// </summary>
    private string GetCode(string codeText, out bool paramGated)
    {
        // Aliases are checked before CodePrefixes, so a text matching an alias key always resolves
        // to the alias target.
        foreach (KeyValuePair<string, string> alias in ParamGatedAliases)
        {
            if (alias.Key.Equals(codeText, StringComparison.OrdinalIgnoreCase))
            {
                paramGated = true;
                return alias.Value;
            }
        }
        paramGated = false;
        // Returns the configured spelling: matched "g" with prefix "G" gives "G". Text matching
        // neither list is returned unchanged.
        return CodePrefixes.FirstOrDefault(i => i.Equals(codeText, StringComparison.OrdinalIgnoreCase)) ?? codeText;
    }

    /// <summary>
    /// 접두글자 종류에 따라 매개변수 값을 바꾼다.
    /// </summary>
    private bool TryToValue(
      string code,
      string tag, string tagValue,
      ISentenceCarrier carrier,
      List<INcDependency> ncDependencyList, NcDiagnosticProgress progress,
      out JsonNode? valueNode)
    {
        // Checked in the order float, integer, milliseconds. A tag listed in several lists uses
        // the first kind that contains it.
        if (FloatParamPrefixes.Any(
          p => p.Equals(tag, StringComparison.OrdinalIgnoreCase)))
        {
            valueNode = FloatTagValueSyntax.ToFloat(tagValue);
            return true;
        }
        if (IntParamPrefixes.Any(
          p => p.Equals(tag, StringComparison.OrdinalIgnoreCase)))
        {
            valueNode = IntegerTagValueSyntax.ToInteger(tagValue);
            return true;
        }
        if (MillisecondsParamPrefixes.Any(
          p => p.Equals(tag, StringComparison.OrdinalIgnoreCase)))
        {
            return TryToMilliseconds(code, tag, tagValue, carrier, ncDependencyList, progress, out valueNode);
        }
        // Tags in ParamPrefixes only are stored as the raw value text.
        valueNode = tagValue;
        return true;
    }

    /// <summary>
    /// 매개변수 값을 밀리초(ms) 값으로 바꾼다. (정수는 그대로, 소수점이 있는 값은 휴지 규칙에 따라 바꾼다.)
    /// </summary>
    private static bool TryToMilliseconds(
      string code, string tag, string tagValue,
      ISentenceCarrier carrier, List<INcDependency> ncDependencyList, NcDiagnosticProgress progress,
      out JsonNode? valueNode)
    {
        // A plain integer is already milliseconds and is stored as is: "1500" gives 1500.
        if (int.TryParse(tagValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int valueInt))
        {
            valueNode = valueInt;
            return true;
        }
        // Only text with a decimal point that parses as a float goes through the dwell rule. The
        // rule comes from the DwellWordConfig for this code, or defaults to Seconds when no config
        // or rule is found.
        if (tagValue.Contains('.') && double.TryParse(tagValue, NumberStyles.Float,
          CultureInfo.InvariantCulture, out double valueFloat))
        {
            DwellWordConfig? config = DwellWordConfig.Find(ncDependencyList);
            double? milliseconds = DwellWordConfig.DecimalPointToMilliseconds(
              config?.RuleFor(code) ?? DecimalPointDwellRule.Seconds, valueFloat);
            // A null result means the rule refuses decimal values. The refusal is reported, and
            // false makes Build drop this tag.
            if (milliseconds.HasValue)
            {
                valueNode = milliseconds.Value;
                return true;
            }
            DwellWordConfig.ReportRefused(progress, carrier, config, code, tag, tagValue);
            valueNode = null;
            return false;
        }
        // Other text that is neither an integer nor a decimal number is kept as a string.
        valueNode = tagValue;
        return true;
    }

    /// <summary>
    /// Pairs a generated pattern with its compiled regex, so a later call can check whether the
    /// pattern has changed.
    /// </summary>
    private sealed record RegexCacheEntry(string Pattern, Regex Compiled);
}
