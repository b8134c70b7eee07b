/*
 * Recognises a blank-form block in the unparsed text of one syntax piece and records it under a
 * BlkFormWord object in the piece's JSON. Build stops unless GrabFlag reports the block-form flag.
 * It then takes an optional name, then an optional definition match, then the numeric tags, in
 * that order, and each step shrinks the text the next step sees. The remaining text is trimmed and
 * written back, so later syntaxes only see what was not consumed.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainBlkFormSyntax : ISituNcSyntax
{
    /// <summary>
    /// Tag keys whose values are read as floats into BlkFormWord, after the name and definition
    /// have been taken.
    /// </summary>
    static public readonly string[] BlkFormTagList =
    [
        Constants.BlkFormXIMin,
        Constants.BlkFormXIMax,
        Constants.BlkFormXJMin,
        Constants.BlkFormXJMax,
        Constants.BlkFormZKMin,
        Constants.BlkFormZKMax,
        Constants.BlkFormQADef,
    ];
    /// <summary>
    /// Registers a generator under XName. TryAdd keeps any generator already registered under that
    /// name, and a null factory falls back to XFactory.Default.
    /// </summary>
    public static void Reg(XFactory factory = null!)
    {
        if (factory == null)
        {
            factory = XFactory.Default;
        }
        factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainBlkFormSyntax());
    }
    public static string XName => "HeidenhainBlkForm";

    public HeidenhainBlkFormSyntax()
    {
    }
    public HeidenhainBlkFormSyntax(XElement src)
    {
    }

    /// <summary>
    /// The syntax carries no settings and its XElement constructor ignores its source, so the XML
    /// source is an empty element named XName.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject syntaxNode = syntaxPieceNode.Value.JsonObject;
        string? unparsedText = syntaxNode[AbstractSyntaxWord.Constants.UnparsedTextConstant]?.GetValue<string>();
        if (unparsedText == null)
        {
            return;
        }

        // Lines without the flag return before anything is written, so their unparsed text stays
        // as it was.
        if (!SoftNcUtil.GrabFlag(ref unparsedText, Constants.BlkFormConstant))
        {
            return;
        }

        var vJsonObj = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(syntaxNode), [nameof(BlkFormWord)]);
        {
            var vMatch = Regex.Match(unparsedText, Constants.BlkFormName, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (vMatch.Success)
            {
                vJsonObj[BlkFormWord.Constants.TargetStateConstant] = vMatch.Value.Trim().ToUpperInvariant();
                // Replace swaps every occurrence of the matched text for Constants.TempName, not
                // only the matched span, which keeps the name out of the tag grab that follows.
                unparsedText = unparsedText.Replace(vMatch.Value, Constants.TempName);
            }
        }
        {
            var vMatch = Regex.Match(unparsedText, Constants.BlkFormDefinition, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (vMatch.Success)
            {
                vJsonObj[BlkFormWord.Constants.BlkFormDisplayConstant] = vMatch.Groups[1].Value.ToUpper();
                // Everything up to the end of the definition match is dropped, so text before it
                // is never read as tags.
                unparsedText = unparsedText.Substring(vMatch.Index + vMatch.Length);
            }
        }

        // Grabs each listed tag as a float into the same BlkFormWord object that holds the name
        // and display values.
        NcSyntaxUtil.SetGrabbedTagValues(SoftNcUtil.GetOrCreateNestedObject(syntaxNode),
              [nameof(BlkFormWord)], ref unparsedText, BlkFormTagList, AbstractSyntaxWord.Constants.TextTag,
              FloatTagValueSyntax.ToFloat, false);
        SoftNcUtil.SetAndTrimUnparsedText(syntaxNode, unparsedText);
    }
}
