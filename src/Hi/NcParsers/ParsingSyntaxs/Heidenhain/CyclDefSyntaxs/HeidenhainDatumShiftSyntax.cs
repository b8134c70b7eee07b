/*
 * Recognizes cycle 7 in one of two ways: on a piece whose nested object already carries that
 * number, or in raw text that holds the short cycle-7 flag and matches the cycle-definition
 * pattern. Build reads the piece's JSON, picks the path, extracts values and writes the remaining
 * text back. A numbered datum takes priority over shift values. Shift values come from TagList and
 * from axis tags prefixed with sA. Each nonzero coordinate entry raises an unsupported warning
 * through the optional progress sink.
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
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs;

public class HeidenhainDatumShiftSyntax
  : ISituNcSyntax, IMakeXmlSource
{
  private const string DatumShiftText = "DATUM SHIFT";
  static readonly string NameX = App.Localization.StringTable.CachedText152(), NameY = App.Localization.StringTable.CachedText153(), NameZ = App.Localization.StringTable.CachedText154(),
    NameA = App.Localization.StringTable.CachedText155(), NameB = App.Localization.StringTable.CachedText156(), NameC = App.Localization.StringTable.CachedText157();

  public static void Reg(XFactory? factory = null)
  {
    factory ??= XFactory.Default;
    HeidenhainCyclDefSyntax.Reg(factory);
    factory.Generators.TryAdd(
      XName,
      (d, e, f, g, h) => new HeidenhainDatumShiftSyntax(d));
  }

  public static string XName => "HeidenhainDatumShiftSyntax";

  public HeidenhainDatumShiftSyntax()
  {
    TagList = [.. NcSyntaxUtil.FloatTagList];
  }

  /// <summary>
  /// A missing tag-list child falls back to a fresh copy of the shared float tag list.
  /// </summary>
  public HeidenhainDatumShiftSyntax(XElement src)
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

  /// <summary>
  /// This initializer runs before either constructor body, and each constructor then assigns its
  /// own list.
  /// </summary>
  public List<string> TagList { get; set; } = [.. NcSyntaxUtil.FloatTagList];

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
    // A piece that already holds cycle 7 but has no unparsed text is restored: its values are
    // recovered from the title with the Shift prefix stripped.
    if (d?[CyclDefSyntax.NameCyclNumber]?.AsValue().GetValue<int>() == 7)
    {
      restored = unparsedText is null;
      if (restored)
      {
        var ss = d[CyclDefSyntax.NameTitle]?.GetValue<string>() ?? string.Empty;
        if (ss.StartsWith(CyclDefSyntax.Shift, StringComparison.OrdinalIgnoreCase))
        {
          unparsedText = ss[CyclDefSyntax.Shift.Length..].Trim();
        }
        else
        {
          unparsedText = ss;
        }
      }
    }
    else
    {
      if (unparsedText is null)
      {
        return;
      }
      // Grabbing works on a copy, so the original text stays unchanged if the flag or pattern
      // check fails. Only after both checks pass is the consumed text adopted.
      var grabbed = unparsedText;
      if (!SoftNcUtil.GrabFlag(ref grabbed, SoftNcUtil.FlagShort7))
      {
        return;
      }
      if (!SoftNcUtil.RegexCyclDef7.IsMatch(grabbed))
      {
        return;
      }
      unparsedText = grabbed;
      d = SoftNcUtil.GetOrCreateNestedObject(src);
      d[CyclDefSyntax.NameCyclNumber] = 7;
      d[CyclDefSyntax.NameTitle] = CyclDefSyntax.Shift;
      restored = false;
    }

    // This looks for the flag prefix followed by a number. Group 1 is parsed as an int and stored
    // under Datum, and Remove cuts out only the matched span at its index.
    var rZ = SoftNcUtil.RegexFlagPrefix + SoftNcUtil.ShortOptN;
    var mDatum = Regex.Match(unparsedText, rZ);
    if (mDatum.Success)
    {
      d[SoftNcUtil.Datum] = int.Parse(mDatum.Groups[1].Value);
      unparsedText = unparsedText.Remove(mDatum.Index, mDatum.Length);
      SoftNcUtil.SetAndTrimUnparsedText(src, unparsedText);
    }
    else
    {
      // Without a datum number, values are gathered under Shift in two passes over the same text:
      // first the TagList names, then each axis name prefixed with sA.
      NcSyntaxUtil.SetGrabbedTagValues(d, [CyclDefSyntax.Shift], ref unparsedText, TagList, string.Empty, FloatTagValueSyntax.ToFloat, false);
      NcSyntaxUtil.SetGrabbedTagValues(
        d, [CyclDefSyntax.Shift],
        ref unparsedText, NcSyntaxUtil.AxisTagList.Select(axis => CyclDefSyntax.sA + axis),
        string.Empty, FloatTagValueSyntax.ToFloat, false);
      SoftNcUtil.SetAndTrimUnparsedText(src, unparsedText);

      /// coord
      if (d[CyclDefSyntax.Shift] is JsonObject shi)
      {
        foreach (var k in new string[] { NameX, NameY, NameZ, NameA, NameC, NameB })
        {
          if (shi[k]?.GetDouble() is { } v && v != 0)
          {
            ncDiagnosticProgress?.UnsupportedWarningFmt(
              syntaxPieceNode.Value,
              "循環",
              $"{k}={v}は無視されました");
          }
        }
      }
    }
    // A restored title held the value text, so it is reset to the bare Shift title after parsing.
    if (restored)
    {
      d[CyclDefSyntax.NameTitle] = CyclDefSyntax.Shift;
    }
  }
}
