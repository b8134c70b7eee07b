/*
 * Moves a line that starts with a percent sign out of the sentence and into the Comment object,
 * returning a modified copy or the input unchanged.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrameLio.SoftParsers.SyntaxBased.CommentSyntaxs;

public class HeadPercentCommentSyntax : INcSyntax
{
    public string Name => "HeadPercentComment";

    public JsonObject ToArranged(JsonObject src)
    {
        string? text = src["Sentence"]?.GetValue<string>();
        if (text == null)
        {
            return src;
        }

        if (GrabPercentComment(ref text, out string? sentence, out string? commentValue))
        {
            // Works on a deep copy so src stays untouched; the Comment object must already exist,
            // since its fields are set through the indexer.
            JsonObject jo = src.DeepClone() as JsonObject;
            jo["Comment"]["TailSymbol"] = "%";
            jo["Comment"]["Sentence"] = sentence;
            jo["Comment"]["CommentContent"] = commentValue;
            jo["Comment"]["RawContent"] = commentValue;
            jo["Sentence"] = text;
            return jo;
        }

        return src;
    }

    private static bool GrabPercentComment(ref string text, out string? sentence, out string? commentValue)
    {
        // Example: "  % setup" matches as a whole, leaving text empty and commentValue " setup",
        // which is everything after the first %.
        Match match = Regex.Match(text, @"^\s*%\s*.*");
        sentence = null;
        commentValue = null;
        if (match.Success)
        {
            sentence = match.Value;
            text = text.Replace(sentence, string.Empty);
            commentValue = sentence.Substring(sentence.IndexOf('%') + 1);
            return true;
        }

        return false;
    }
}
