/*
 * Parses the APPR and DEP words of a Heidenhain-style NC row into the JSON of a syntax piece.
 * Build reads the row's unparsed text and picks out the word and its form. It then grabs numeric
 * words in a fixed order: form-dependent foreign words, parameter words, axis words with their
 * incremental forms, and finally any remaining foreign words. Each grab removes its text from the
 * row. Normalize then folds the keys of the per-word object onto the known tag spellings, and the
 * leftover text is written back as unparsed text.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainApprDepSyntax : ISituNcSyntax
{
    /// <summary>
    /// True only for the Block, Line and Time tags. In the APPR CT form it decides which entries of
    /// AxisTagList are grabbed under the APPR path and which are grabbed at the root.
    /// </summary>
    static bool Filter(string key)
    {
        return key == BlockTag || key == LineTag || key == TimeTag;
    }

    /// <summary>
    /// Renames keys that match a parameter, foreign or axis tag, ignoring case, onto that tag's own
    /// spelling; for example, a key "len" becomes "LEN". When two keys land on the same name, the
    /// first keeps the slot and later values are appended to an array under that name inside the
    /// unparsed-text child. Arrays already held in that child are re-keyed the same way.
    /// </summary>
    static void Normalize(JsonObject jsonObject)
    {
        var axisSet = ParameterTags.Concat(ForeignTags).Concat(NcSyntaxUtil.AxisTagList).ToList();

        // If nothing needs renaming in either the object or its unparsed-text child, the object is
        // left untouched.
        if (!jsonObject.Any(p => p.Key != UnparsedTextTag && NormalKey(p.Key) != p.Key))
        {
            var unparsedTextJsonObject = jsonObject[UnparsedTextTag] as JsonObject;
            if (unparsedTextJsonObject?.Any(p => NormalKey(p.Key) != p.Key) != true)
                return;
        }

        // Takes a snapshot of the pairs and then clears the object, so each value is detached; a
        // System.Text.Json node that still has a parent cannot be added elsewhere.
        var jokvArr = jsonObject.Select(p => (p.Key, p.Value)).ToList();
        jsonObject.Clear();

        JsonObject? upsertJsonObject = null;
        JsonObject? srcUnparsedJsonObject = null;
        foreach (var (jKey, jValue) in jokvArr)
        {
            if (jKey == UnparsedTextTag)
            {
                srcUnparsedJsonObject = jValue as JsonObject;
                continue;
            }

            var nKey = NormalKey(jKey);

            // A slot holding JSON null also counts as free.
            if (jsonObject[nKey] == null)
                jsonObject[nKey] = jValue;
            else
                UpsertJsonNode(nKey, jValue);
        }

        if (srcUnparsedJsonObject is not null)
        {
            foreach (var joKv in srcUnparsedJsonObject.ToList())
            {
                var nKey = NormalKey(joKv.Key);
                srcUnparsedJsonObject.Remove(joKv.Key);
                if (joKv.Value is JsonArray jArr)
                {
                    foreach (var jValue in jArr.ToList())
                    {
                        // Each element leaves its old array before it is added to the new one,
                        // because a node may have only one parent.
                        jArr.Remove(jValue);
                        UpsertJsonNode(nKey, jValue);
                    }
                }
            }
        }

        // The unparsed-text child is written only when something was collected; otherwise it stays
        // absent after Clear.
        if (upsertJsonObject != null)
            jsonObject[UnparsedTextTag] = upsertJsonObject;

        string NormalKey(string key)
        {
            return axisSet.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) ?? key;
        }

        void UpsertJsonNode(string nKey, JsonNode? jValue)
        {
            upsertJsonObject ??= new();
            if (upsertJsonObject[nKey] is not JsonArray jArr)
                upsertJsonObject[nKey] = jArr = new();
            jArr.Add(jValue);
        }
    }

    public const string ApprKey = "APPR";
    public const string DepKey = "DEP";
    public const string FormKey = "Form";
    public const string FormLt = "LT";
    public const string FormLn = "LN";
    public const string FormCt = "CT";
    public const string FormLct = "LCT";
    public const string LenKey = "LEN";
    public const string CcaKey = "CCA";
    public const string RKey = "R";
    public const string AxesKey = "Axes";
    public const string BlockTag = "Block", LineTag = "Line", TimeTag = "Time";
    /// <summary>
    /// Matches optional whitespace, then a signed decimal such as -3, 2. or .5, captured in group
    /// 1. Angular values use the same pattern.
    /// </summary>
    public const string LinearValue = @"\s*([+-]?(?:\d+\.?\d*|\.\d+))", AngularValue = LinearValue;
    static string UnparsedTextTag => SoftNcUtil.UnparsedTextPath;

    public static readonly string[] ParameterTags = [ApprKey, DepKey, FormKey];
    public static readonly string[] ForeignTags = [LenKey, CcaKey, RKey];

    /// <summary>
    /// TryAdd leaves an existing generator under the same name in place, so a second call changes
    /// nothing.
    /// </summary>
    public static void Reg(XFactory factory = null!)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new HeidenhainApprDepSyntax());
    }

    public static string XName => nameof(HeidenhainApprDepSyntax);

    public HeidenhainApprDepSyntax()
    {
    }

    /// <summary>
    /// Reads nothing from src, matching MakeXmlSource, which writes only the element name.
    /// </summary>
    public HeidenhainApprDepSyntax(XElement src)
    {
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;

    /// <summary>
    /// LT and LN give APPR, CT gives DEP and Form, and any other form, null included, gives Form
    /// alone.
    /// </summary>
    public static string[] WordsOf(string form)
    {
        return form == FormLt
            ? [ApprKey]
            : form == FormLn
                ? [ApprKey]
                : form == FormCt
                    ? [DepKey, FormKey]
                    : [FormKey];
    }

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        var syntaxPieceNodeValueJsonObject = syntaxPieceNode.Value.JsonObject;

        var rowText = syntaxPieceNodeValueJsonObject[UnparsedTextTag]?.GetValue<string>();
        if (rowText == null)
            return;

        // LTSeq and CTSeq come before LT and CT in the alternation so the longer form is matched
        // whole; for example, "dep ctseq" yields DEP and, through the lookup below, CTSeq.
        var match = Regex.Match(rowText, @"(APPR|DEP)\s*(LTSeq|LT|LN|CTSeq|CT|LCT|PLC)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
            return;

        var mtt = match.Groups[1].Value.ToUpperInvariant(); // APPR or DEP
        // First cannot fail here, because group 2 can only hold one of these spellings, ignoring
        // case.
        var fKey = new[] { "LTSeq", FormLt, FormLn, "CTSeq", FormCt, FormLct, "PLC" }
            .First(f => string.Equals(f, match.Groups[2].Value, StringComparison.OrdinalIgnoreCase));

        var isApprOrDepFormZ = mtt == ApprKey;

        // Removing the matched words keeps them from being grabbed again as tag values later on.
        rowText = rowText.Remove(match.Index, match.Length);

        var pJson = SoftNcUtil.GetOrCreateNestedObject(syntaxPieceNodeValueJsonObject);
        // The per-word object, for example the one under "APPR", receives Form, Axes and the
        // grabbed word values.
        var fJson = JsonUtil.CallJsonObjectByPath(pJson, new SequenceWrappers.SingleEnumerable<string>(mtt));
        fJson[FormKey] = fKey;

        var isApprOrDepLt = fKey is FormLt or FormLn;

        // APPR takes R here only with LT or LN, while DEP takes LEN, CCA and R. Each word found is
        // grabbed under the word path and also flagged true directly on pJson.
        foreach (var key in isApprOrDepFormZ
                     ? isApprOrDepLt ? new[] { RKey } : Array.Empty<string>()
                     : new[] { LenKey, CcaKey, RKey })
        {
            var valueTag = key == RKey ? LinearValue : AngularValue;

            var match2 = Regex.Match(rowText, SoftNcUtil.RegexFlagPrefix + key + valueTag, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match2.Success)
            {
                NcSyntaxUtil.SetGrabbedTagValues(pJson, new SequenceWrappers.SingleEnumerable<string>(mtt), ref rowText,
                    new[] { key }, valueTag, FloatTagValueSyntax.ToFloat, false);
                pJson[key] = true;
            }
        }

        // APPR flags R whether or not a radius was found.
        if (isApprOrDepFormZ)
            pJson[RKey] = true;

        // Grab normal words and incremental axis words
        NcSyntaxUtil.SetGrabbedTagValues(pJson, new SequenceWrappers.SingleEnumerable<string>(mtt), ref rowText,
            ParameterTags, LinearValue, FloatTagValueSyntax.ToFloat, true);

        // For DEP, axis words go to the root of pJson. Axes records the tags that now hold a
        // value, concatenated in AxisTagList order.
        if (!isApprOrDepFormZ)
        {
            NcSyntaxUtil.SetGrabbedTagValues(pJson, Array.Empty<string>(), ref rowText,
                NcSyntaxUtil.AxisTagList, LinearValue, FloatTagValueSyntax.ToFloat, false);

            HeidenhainIncrementalAxisWordUtil.GrabIncrementalAxisWords(syntaxPieceNodeValueJsonObject, pJson,
                Array.Empty<string>(), ref rowText,
                NcSyntaxUtil.AxisTagList);

            fJson[AxesKey] = string.Concat(NcSyntaxUtil.AxisTagList.Where(k => pJson[k] != null));
        }
        else
        {
            // Only the exact CT form splits the axes; CTSeq takes the full axis list under the
            // APPR path.
            var isAxes = fKey == FormCt;

            var axisKeyList = NcSyntaxUtil.AxisTagList.Where(k => !isAxes || Filter(k)).ToList();

            NcSyntaxUtil.SetGrabbedTagValues(pJson, new SequenceWrappers.SingleEnumerable<string>(mtt), ref rowText,
                axisKeyList, LinearValue, FloatTagValueSyntax.ToFloat, false);

            HeidenhainIncrementalAxisWordUtil.GrabIncrementalAxisWords(syntaxPieceNodeValueJsonObject, pJson,
                new SequenceWrappers.SingleEnumerable<string>(mtt), ref rowText,
                axisKeyList);

            if (isAxes)
            {
                // The remaining axes of a CT row are grabbed at the root of pJson.
                var axisKeyList2 = NcSyntaxUtil.AxisTagList.Where(e => !Filter(e)).ToList();

                NcSyntaxUtil.SetGrabbedTagValues(pJson, Array.Empty<string>(), ref rowText,
                    axisKeyList2, LinearValue, FloatTagValueSyntax.ToFloat, false);

                HeidenhainIncrementalAxisWordUtil.GrabIncrementalAxisWords(syntaxPieceNodeValueJsonObject, pJson,
                    Array.Empty<string>(), ref rowText,
                    axisKeyList2);
            }
        }

        // Picks up foreign words left over after the earlier grabs, such as LEN or CCA on an APPR
        // row.
        NcSyntaxUtil.SetGrabbedTagValues(pJson, new SequenceWrappers.SingleEnumerable<string>(mtt), ref rowText,
            ForeignTags, LinearValue, FloatTagValueSyntax.ToFloat, false);

        Normalize(fJson);

        // Whatever text no grab consumed is stored back as the piece's unparsed text.
        SoftNcUtil.SetAndTrimUnparsedText(syntaxPieceNodeValueJsonObject, rowText);
    }
}
