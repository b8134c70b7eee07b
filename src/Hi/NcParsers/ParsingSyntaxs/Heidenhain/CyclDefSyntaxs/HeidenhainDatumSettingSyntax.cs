/*
 * Recognizes cycle 247, either on a piece whose nested object already carries that cycle number or
 * in raw text that holds the datum-setting flag, and records the datum value in the piece's nested
 * JSON object. Build is the only entry point. It reads the piece's JSON, chooses one of those two
 * paths, extracts the value and writes the leftover text back. TagList can be set through the XML
 * constructor and saved by MakeXmlSource, and it is consulted only when no plain number is found.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs;

public class HeidenhainDatumSettingSyntax
  : ISituNcSyntax, IMakeXmlSource
{
  private const string DatumSettingText = "DATUM SETTING";

  public static void Reg(XFactory? factory = null)
  {
    factory ??= XFactory.Default;
    HeidenhainCyclDefSyntax.Reg(factory);
    factory.Generators.TryAdd(
      XName,
      (d, e, f, g, h) => new HeidenhainDatumSettingSyntax(d));
  }

  public static string XName => "HeidenhainDatumSettingSyntax";

  /// <summary>
  /// When the element has no tag-list child, TagList falls back to a fresh copy of the shared float
  /// tag list, so later edits to TagList never change the shared list.
  /// </summary>
  public HeidenhainDatumSettingSyntax(XElement src)
  {
    TagList =
      src.Element(HiXmlSyntaxs.XNameTagList)?.Elements(HiXmlSyntaxs.XNameItem)
        .Select(d => d.Value).ToList()
        ?? [.. NcSyntaxUtil.FloatTagList];
  }

  public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) =>
    new(XName, new XElement(
      HiXmlSyntaxs.XNameTagList,
      TagList.Select(d => new XElement(HiXmlSyntaxs.XNameItem, d))));

  public List<string> TagList
  {
    get;
    set;
  }

  public HeidenhainDatumSettingSyntax()
  {
    TagList = [.. NcSyntaxUtil.FloatTagList];
  }

  public string Name => XName;

  public void Build(
    LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
    List<INcDependency> ncDependencyList,
    NcDiagnosticProgress? ncDiagnosticProgress
  )
  {
    var src = syntaxPieceNode.Value.JsonObject;
    var d = SoftNcUtil.GetNestedObject(src);
    var unparsedText = src[SyntaxPiece.NameUnparsedText]?.GetValue<string>();
    bool restored;
    // If the nested object already holds cycle 247 and no unparsed text remains, the piece counts
    // as restored and its text is rebuilt from the title. For example, the Datum prefix followed
    // by " 3" yields "3".
    if (d?[CyclDefSyntax.NameCyclNumber]?.AsValue().GetValue<int>() == 247)
    {
      restored = unparsedText is null;
      if (restored)
      {
        var ss = d[CyclDefSyntax.NameTitle]?.GetValue<string>() ?? string.Empty;
        if (ss.StartsWith(CyclDefSyntax.Datum, StringComparison.OrdinalIgnoreCase))
        {
          unparsedText = ss[CyclDefSyntax.Datum.Length..].Trim();
        }
        else
        {
          unparsedText = ss;
        }
      }
    }
    else
    {
      // Otherwise the raw text must carry the flag, which GrabFlag checks on unparsedText by ref.
      // Without the flag the piece is left untouched and only then is the nested object created.
      if (unparsedText is null || !SoftNcUtil.GrabFlag(ref unparsedText, "DATUM, SETTING"))
      {
        return;
      }
      d = SoftNcUtil.GetOrCreateNestedObject(src);
      d[CyclDefSyntax.NameCyclNumber] = 247;
      d[CyclDefSyntax.NameTitle] = CyclDefSyntax.Datum;
      restored = false;
    }

    // A plain number is taken as the datum index and stored as trimmed text under VIndex. Only the
    // matched occurrence is then removed. When no number is found, tagged float
    // values go under the Datum key instead.
    var mDatum = StringUtil.RexNumber.Match(unparsedText);
    if (mDatum.Success)
    {
      d[NcWordSyntax.VIndex] = mDatum.Groups[1].Value.Trim();
      unparsedText = unparsedText.Remove(mDatum.Index, mDatum.Length);
      unparsedText = StringUtil.RemoveWhiteSpaceLines(unparsedText);
    }
    else
    {
      NcSyntaxUtil.SetGrabbedTagValues(d, [CyclDefSyntax.Datum], ref unparsedText, TagList, string.Empty, FloatTagValueSyntax.ToFloat, false);
    }
    // A restored title still holds its value text, so it is reset to the bare Datum title once the
    // value is parsed.
    if (restored)
    {
      d[CyclDefSyntax.NameTitle] = CyclDefSyntax.Datum;
    }
    SoftNcUtil.SetAndTrimUnparsedText(src, unparsedText);
  }
}
