/*
 * Parses a program header line of the form BEGIN type name MM|INCH into a Program object on a
 * copy, upper-casing type and mode.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;

public class HeidenhainProgramSyntax : INcSyntax
{
    public string Name => "HeidenhainProgram";

    public JsonObject ToArranged(JsonObject src)
    {
        string? text = src["Sentence"]?.GetValue<string>();
        if (text == null)
        {
            return src;
        }

        // Anchored at both ends, so the whole line must match; "BEGIN PGM PART1 MM" gives
        // FunctionType PGM, ProgramName PART1 and Mode MM.
        Match match = Regex.Match(text, @"^\s*BEGIN\s+(\w+)\s*(\w+)\s*(MM|INCH)\s*$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return src;
        }

        JsonObject dst = src.DeepClone() as JsonObject;
        JsonObject program = dst.CallJsonObjectByPath(new[] { "Program" });
        program["FunctionType"] = match.Groups[1].Value.ToUpper();
        program["ProgramName"] = match.Groups[2].Value;
        program["Mode"] = match.Groups[3].Value.ToUpper();
        text = text.Replace(match.Value, string.Empty);
        SoftNcUtil.UpdateSentence(dst, text);
        return dst;
    }
}
