/*
 * Detects a line that begins with a single or double quote and files the quoted part as a comment,
 * returning a modified copy or the input unchanged.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Linq;

namespace DrameLio.SoftParsers.SyntaxBased.CommentSyntaxs;

public class QuoteCommentSyntax : INcSyntax
{
    /// <summary>
    /// After optional leading whitespace, a double or single quote and everything after it to the
    /// end of the input is captured.
    /// </summary>
    private static readonly Regex QuoteRegex = new(@"^\s*(("".*("")*$)|('.*('')*$))");

    public string Name => "QuoteComment";

    public JsonObject ToArranged(JsonObject src)
    {
        string? text = src["Sentence"]?.GetValue<string>();
        if (text == null)
        {
            return src;
        }

        if (GrabQuoteComment(ref text, out string? sentence, out string? commentValue))
        {
            JsonObject jo = src.DeepClone() as JsonObject;
            // TailSymbol is recorded as a double quote for both quote kinds.
            jo["Comment"]["TailSymbol"] = "\"";
            jo["Comment"]["Sentence"] = sentence;
            jo["Comment"]["CommentContent"] = commentValue;
            jo["Comment"]["RawContent"] = commentValue;
            jo["Sentence"] = text;
            return jo;
        }

        return src;
    }

    private static bool GrabQuoteComment(ref string text, out string? sentence, out string? commentValue)
    {
        Match match = QuoteRegex.Match(text);
        sentence = null;
        commentValue = null;
        if (match.Success)
        {
            sentence = match.Value;
            text = text.Replace(sentence, string.Empty);
            string trimmed = sentence.TrimStart();
            // Example: a closed quote such as "abc" yields abc, an unclosed "abc also yields abc,
            // and a lone quote gives an empty comment.
            commentValue = trimmed.Length > 1 && trimmed[^1] == trimmed[0]
                ? trimmed.Substring(1, trimmed.Count() - 2)
                : trimmed.Substring(1);
            return true;
        }

        return false;
    }
}
