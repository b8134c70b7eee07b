/*
 * Handles the Heidenhain CYCL DEF 32 TOLERANCE cycle, after the generic cycle definition has been
 * parsed into a CyclDefSyntax object. Build reads the CTOL, NTOL and STOL assignments from the
 * cycle title and the remaining text. It stores them in a TOLERANCE object inside that cycle
 * object and hands back whatever text it did not use. Reg also registers the generic
 * cycle-definition syntax, and the XML form carries no settings.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs {
  // CYCL DEF 32 TOLERANCE サイクル: 行から CTOL・NTOL・STOL を抽出し、CYCL DEF オブジェクトへ格納する。
  public class HeidenhainToleranceCyclSyntax : ISituNcSyntax, IMakeXmlSource {
    public static void Reg(XFactory? factory = null) {
      factory ??= XFactory.Default;
      HeidenhainCyclDefSyntax.Reg(factory);
      factory.Generators.TryAdd(XName, (d, _, _, _, _) => new HeidenhainToleranceCyclSyntax());
    }

    public const int CyclNumber = 32;
    public const string TitleConst = "TOLERANCE";

    public XElement MakeXmlSource(string baseDirectory, string? relFile, bool exhibitionOnly) {
      return new XElement(XName);
    }

    public static string XName => HeidenhainCyclDefSyntax.CyclDefSyntax;

    public HeidenhainToleranceCyclSyntax() { }

    public HeidenhainToleranceCyclSyntax(XElement src) { }

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
      var jsonObject = syntaxPieceNode.Value.JsonObject;
      var cycl  = jsonObject["CyclDefSyntax"]?.AsObject();
      // Pieces with no cycle object, or with a different cycle number, are left untouched.
      if (cycl?["CyclNumber"]?.GetValue<int>() != CyclNumber) {
        return;
      }

      // CYCL DEF の Title が TOLERANCE で始まらない場合、その Title を未解析テキストの先頭へ併合する。
      var title = jsonObject[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() ?? "";
      var subject = cycl["Title"]?.GetValue<string>();
      if (subject != null && !subject.StartsWith(TitleConst, StringComparison.OrdinalIgnoreCase)) {
        title = subject + " " + title;
      }

      var obj = new JsonObject();

      // Each parameter must be followed by a comma or the end of the text. The matched span,
      // including that comma, is cut out, so the next search and the leftover unparsed text no
      // longer contain it.
      var cTol = Regex.Match(
        title,
        @"\bCTOL[ ]*=[ ]*(?<v>" + NcParserUtil.DoubleSrc + @")[ ]*(?:,|\z)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
      if (cTol.Success) {
        obj["CTOL"] = double.Parse(cTol.Groups[1].Value, CultureInfo.InvariantCulture);
        title = title.Remove(cTol.Index, cTol.Length);
      }

      var nTol = Regex.Match(
        title,
        @"\bNTOL[ ]*=[ ]*(?<v>" + NcParserUtil.IntSrc + @")[ ]*(?:,|\z)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
      if (nTol.Success) {
        obj["NTOL"] = int.Parse(nTol.Groups[1].Value, CultureInfo.InvariantCulture);
        title = title.Remove(nTol.Index, nTol.Length);
      }

      var stol = Regex.Match(
        title,
        @"\bSTOL[ ]*=[ ]*(?<v>" + NcParserUtil.DoubleSrc + @")[ ]*(?:,|\z)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
      if (stol.Success) {
        obj["STOL"] = double.Parse(stol.Groups[1].Value, CultureInfo.InvariantCulture);
        title = title.Remove(stol.Index, stol.Length);
      }

      // パラメータが1つも抽出できなかった場合の既定。
      if (obj.Count == 0) {
        // Setting Noop still gives the cycle a non-empty TOLERANCE object when no parameter was
        // found.
        obj["Noop"] = true;
      }

      // The cycle's Title is replaced by the fixed word. The text left after the matched
      // parameters are removed becomes the piece's unparsed text.
      cycl[TitleConst] = obj;
      cycl["Title"] = TitleConst;
      SoftNcUtil.SetAndTrimUnparsedText(jsonObject, title);
    }
  }
}
