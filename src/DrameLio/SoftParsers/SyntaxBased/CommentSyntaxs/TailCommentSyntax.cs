/*
 * Splits off everything from the configured tail symbol to the end of the line as a comment and
 * keeps what precedes it as the sentence.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrameLio.SoftParsers.SyntaxBased.CommentSyntaxs;

public class TailCommentSyntax : INcSyntax
{
    private string tailSymbol;

    public string TailSymbol
    {
        get { return tailSymbol; }
        set { tailSymbol = value; }
    }

    public TailCommentSyntax(string tailSymbol)
    {
        TailSymbol = tailSymbol;
    }

    public string Name => "TailComment";

    public JsonObject ToArranged(JsonObject src)
    {
        string? text = src["Sentence"]?.GetValue<string>();
        if (text == null)
        {
            return src;
        }

        if (GrabTailComment(ref text, TailSymbol, out string? sentence, out string? commentValue))
        {
            JsonObject jo = src.DeepClone() as JsonObject;
            jo["Comment"]["TailSymbol"] = TailSymbol;
            jo["Comment"]["Sentence"] = sentence;
            jo["Comment"]["CommentContent"] = commentValue;
            jo["Comment"]["RawContent"] = commentValue;
            jo["Sentence"] = text;
            return jo;
        }

        return src;
    }

    private static bool GrabTailComment(ref string text, string tailSymbol, out string? sentence, out string? commentValue)
    {
        // The symbol is escaped so characters such as ( or ; are matched literally; the match is
        // not anchored, so the first occurrence anywhere counts.
        Match match = Regex.Match(text, Regex.Escape(tailSymbol) + @"\s*.*");
        sentence = null;
        commentValue = null;
        if (match.Success)
        {
            sentence = match.Value;
            text = text.Replace(sentence, string.Empty);
            // Example with tail symbol ";": "G01 X1 ; move" gives sentence "; move", comment "
            // move" and remaining text "G01 X1 ".
            commentValue = sentence.Substring(tailSymbol.Length);
            return true;
        }

        return false;
    }
}
