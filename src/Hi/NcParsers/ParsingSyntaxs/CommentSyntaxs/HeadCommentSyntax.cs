/*
 * Recognises a one-line header comment. The line must start with the configured head symbol and
 * contain an '='. The text after the first '=' is stored on the piece's JSON as a Headword/Comment
 * object. Instances come from the XML element built by the registered factory generator, or from a
 * symbol string; MakeXmlSource writes the same element back.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs {
  // HeadSymbol で始まる単一行を照合し、注釈 {Headword, Comment} として格納する構文。
  public class HeadCommentSyntax : ISituNcSyntax, IMakeXmlSource {
    public static void Reg(XFactory? factory = null) {
      factory ??= XFactory.Default;
      // TryAdd keeps any generator already registered under this name, so calling Reg more than
      // once does no harm.
      factory.Generators.TryAdd(XName, (d, _, _, _, _) => new HeadCommentSyntax(d));
    }

    public static string XName => "HeadCommentSyntax";

    public HeadCommentSyntax(XElement src) {
      this.HeadSymbol = src.Element("HeadSymbol")?.Value;
    }

    public XElement MakeXmlSource(string baseDirectory, string? relFile, bool exhibitionOnly) {
      return new XElement(XName,
        new XElement("HeadSymbol", this.HeadSymbol));
    }

    private string? HeadSymbolField;

    public string? HeadSymbol {
      get => this.HeadSymbolField;
      set => this.HeadSymbolField = value;
    }

    public HeadCommentSyntax(string? headSymbol) {
      this.HeadSymbol = headSymbol;
    }

    public string Name => HeadCommentSyntax.XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
      var jsonObject = syntaxPieceNode.Value.JsonObject;
      var unparsedLineText = jsonObject[SoftNcUtil.UnparsedTextPath]?.GetValue<string>();
      // Nothing is parsed when there is no unparsed text, no head symbol, or the text spans
      // several lines.
      if (unparsedLineText == null || string.IsNullOrEmpty(this.HeadSymbol) || unparsedLineText.IndexOf('\n') >= 0) {
        return;
      }
      // The whole text must match: leading spaces, the escaped symbol, anything up to the first
      // '=', then a rest with no ':'. For symbol ';' and text '; TOOL = drill', the comment
      // becomes 'drill'.
      var m = Regex.Match(unparsedLineText, @"\A *" + Regex.Escape(this.HeadSymbol) + @" *[^=\r\n]*=(?<Rest>[^:\r\n]*)\z");
      if (!m.Success) {
        return;
      }
      jsonObject["HeadCommentSyntax"] = new JsonObject {
        ["Headword"] = this.HeadSymbol,
        ["Comment"]  = m.Groups["Rest"].Value.Trim(),
      };
      SoftNcUtil.SetAndTrimUnparsedText(jsonObject, m.Groups["Unparsed"].Value);
    }
  }
}
