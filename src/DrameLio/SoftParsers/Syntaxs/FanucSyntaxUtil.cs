/*
 * Builds the base list of Fanuc syntaxes once, in a fixed order, in the static constructor.
 * Comment syntaxes come first, then the index, script and abbreviation-based flag syntaxes, then
 * the call syntaxes and a numbered flag syntax.
 */
using DrameLio.SoftParsers.SyntaxBased;
using DrameLio.SoftParsers.SyntaxBased.CommentSyntaxs;
using static DrameLio.SoftParsers.Syntaxs.GeneralSyntaxKit;

namespace DrameLio.SoftParsers.Syntaxs;
/// <summary>
/// 此檔案下圖透過 準備函數組 實作 發那科 語法 的最基礎 集合。
/// 本檔案保證不進行語法扭曲。
/// </summary>
public static class FanucSyntaxUtil
{
    public const string VarTag = "#";
    /// <summary>
    /// Static auto-property initializers below run before this constructor body, so M98Syntax
    /// through G54p1Syntax are already built when they are added.
    /// </summary>
    static FanucSyntaxUtil()
    {
        CommentSyntax = new([new HeadPercentCommentSyntax(), new QuoteCommentSyntax()]);
        List<INcSyntax> generalSyntaxInterior = [CommentSyntax];
        generalSyntaxInterior.Add(new SyntaxBased.IndexSyntaxs.HeadIndexSyntax("O|FN"));
        generalSyntaxInterior.Add(new CsScriptSyntax());
        GeneralSyntaxKit dftAbss =
            new(AbbreviateMap);
        foreach (var item in dftAbss.ParameterizedFlagSyntaxList)
        {
            generalSyntaxInterior.Add(item);
        }

        generalSyntaxInterior.Add(M98Syntax);
        generalSyntaxInterior.Add(M99Syntax);
        generalSyntaxInterior.Add(G65Syntax);
        generalSyntaxInterior.Add(G66Syntax);
        generalSyntaxInterior.Add(G54p1Syntax);
        generalSyntaxInterior.Add(new NumberedFlagSyntax(["IF|GOTO|WHILE"], ["M", "N"], true));
        // The list holds the instances present at this point, so assigning CommentSyntax later
        // does not replace the entry already added here.
        GeneralSyntaxList = new List<INcSyntax>(generalSyntaxInterior);
    }

    public static List<INcSyntax> GeneralSyntaxList { get; }


    public static SequentialSyntax CommentSyntax { get; set; }
    public static ParameterizedFlagSyntax G54p1Syntax { get; } = new([], ["G54.1"], ["P"], AbbreviateMap, ["M", "N"]);

    public static ParameterizedFlagSyntax M98Syntax { get; } = new([], ["M98"], ["P", "L"], AbbreviateMap, ["M", "N", "F", "K", @"#\d+"]);
    public static ParameterizedFlagSyntax M99Syntax { get; } = new([], ["M99"], ["P"], AbbreviateMap, ["M", "N", "F", "K", @"#\d+"]);
    /// <summary>
    /// G65 and G66 are built with identical parameter and trailing tag lists and differ only in
    /// their code.
    /// </summary>
    public static ParameterizedFlagSyntax G65Syntax { get; } = new([], ["G65"],
        ["P", "L", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "N", "Q", "R", "K", @"#\d+", "U", "V", "W", "X", "Y", "Z"],
        AbbreviateMap, ["M"]);


    public static ParameterizedFlagSyntax G66Syntax { get; } = new([], ["G66"],
        ["P", "L", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "N", "Q", "R", "K", @"#\d+", "U", "V", "W", "X", "Y", "Z"],
        AbbreviateMap, ["M"]);
}
