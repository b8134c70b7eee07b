/*
 * Holds shared static parser configuration: JSON serializer options, the double-tag flag list,
 * comment, index-note and flag syntaxes per controller family, and a mixed list joining them with
 * script and Heidenhain syntaxes. Settable properties swap process-wide values, but the mixed list
 * keeps the instances captured at type initialization.
 */
using DrameLio.SoftParsers.SyntaxBased;
using DrameLio.SoftParsers.SyntaxBased.CommentSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs.CyclDefSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.IndexSyntaxs;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrameLio.SoftParsers.Syntaxs;

public static class NcSyntaxConst 
{
    /// <summary>
    /// Null-valued properties are left out of written JSON; named literals let NaN and Infinity be
    /// read and written as strings.
    /// </summary>
    static readonly JsonSerializerOptions DefaultJsonOptions = new() { WriteIndented = true, 
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling=JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
    internal static JsonSerializerOptions JsonOptions => DefaultJsonOptions;

    public static List<INcSyntax> MixedNcSyntaxList => MixedNcSyntaxList1;

    /// <summary>
    /// The property hands out this list itself, so adding to it from outside changes it for every
    /// user.
    /// </summary>
    static List<string> FlagDoubleTagList1 = [My.Resources.DoubleSkippedHeadFlag,
       My.Resources.DoubleUnSupportedFlag,
       My.Resources.DoubleSkippedTailFlag,
       My.Resources.DoubleOptionFlag,
       My.Resources.DoublePreparationFlag,
       My.Resources.DoubleDisableFlag,
       My.Resources.FeedNoteFlag,
       My.Resources.ImpliedStopFlag,
       My.Resources.FnParsableFlag,
       My.Resources.CsScriptFlag,
       My.Resources.HeidenhainFn,
       My.Resources.HeidenhainCyclDefInit];
    public static List<string> FlagDoubleTagList {
        get => FlagDoubleTagList1; 
        set => FlagDoubleTagList1 = value; }

    /// <summary>
    /// The union of the per-controller sets below: Fanuc uses head percent and quote, Siemens head
    /// percent and semicolon tail, Heidenhain non-semicolon tail and quote.
    /// </summary>
    static SequencialNcSyntax MixedCommentSyntax1 = new([new HeadPercentCommentSyntax(),
            new QuoteCommentSyntax(), new TailCommentSyntax(My.Resources.CommentSemiSymbol),
            new TailCommentSyntax(My.Resources.CommentNonSemiSymbol)]);
    public static SequencialNcSyntax MixedCommentSyntax { get => MixedCommentSyntax1; set => MixedCommentSyntax1 = value; }
    static SequencialNcSyntax FanucCommentSyntax1 = new([new HeadPercentCommentSyntax(), new QuoteCommentSyntax()]);
    public static SequencialNcSyntax FanucCommentSyntax { get => FanucCommentSyntax1; set => FanucCommentSyntax1 = value; }
    /// <summary>
    /// Mazak and Syntec share the very instance of FanucCommentSyntax, not a copy. Reassigning
    /// Fanuc later does not update them. The Fanuc field must stay above these, since static
    /// initializers run in text order.
    /// </summary>
    static SequencialNcSyntax MazakCommentSyntax1 = FanucCommentSyntax;
    public static SequencialNcSyntax MazakCommentSyntax { get => MazakCommentSyntax1; set => MazakCommentSyntax1 = value; }
    static SequencialNcSyntax SyntecCommentSyntax1 = FanucCommentSyntax;
    public static SequencialNcSyntax SyntecCommentSyntax { get => SyntecCommentSyntax1; set => SyntecCommentSyntax1 = value; }
    static SequencialNcSyntax SiemensCommentSyntax1 = new([new HeadPercentCommentSyntax(), new TailCommentSyntax(My.Resources.CommentSemiSymbol)]);
    public static SequencialNcSyntax SiemensCommentSyntax { get => SiemensCommentSyntax1; set => SiemensCommentSyntax1 = value; }
    static SequencialNcSyntax HeidenhainCommentSyntax1 = new([new TailCommentSyntax(My.Resources.CommentNonSemiSymbol), new QuoteCommentSyntax()]);
    public static SequencialNcSyntax HeidenhainCommentSyntax { get => HeidenhainCommentSyntax1; set => HeidenhainCommentSyntax1 = value; }
    static SequencialNcSyntax MixedIndexNoteSyntax1 = new([new HeadIndexSyntax(My.Resources.OptionNoteSymbol), new HeadIndexSyntax(My.Resources.SkippedIndexNoSymbol)]);
    public static SequencialNcSyntax MixedIndexNoteSyntax { get => MixedIndexNoteSyntax1; set => MixedIndexNoteSyntax1 = value; }
    static FlagSyntax SiemensFlagSyntax1 = new([My.Resources.SkippedHeadFlag, My.Resources.OptionFlag],
        [My.Resources.SkippedTailFlag, My.Resources.UnSupportedFlag, My.Resources.PreparationFlag, My.Resources.DisableFlag]);
    public static FlagSyntax SiemensFlagSyntax { get => SiemensFlagSyntax1; set => SiemensFlagSyntax1 = value; }
    static FlagSyntax HeidenhainFlagSyntax1 = new([My.Resources.AttrHeidenhain, My.Resources.HeidenhainSkippedHeadFlag],
        [My.Resources.SkippedIndexSymbol]);
    public static FlagSyntax HeidenhainFlagSyntax { get => HeidenhainFlagSyntax1; set => HeidenhainFlagSyntax1 = value; }

    /// <summary>
    /// Built once from the values the properties held at type initialization, so later setting
    /// MixedCommentSyntax or the flag syntaxes doesn't reach this list. It must stay declared after
    /// those fields, or they would still be null here. The list can still be edited in place
    /// through MixedNcSyntaxList.
    /// </summary>
    static readonly List<INcSyntax> MixedNcSyntaxList1 = [MixedCommentSyntax, MixedIndexNoteSyntax, new CsScriptSyntax(),
            SiemensFlagSyntax, HeidenhainFlagSyntax, new HeidenhainSkippedSyntax(), new HeidenhainFnSyntax(),
            new HeidenhainCyclDefInitSyntax(), new HeidenhainDatumSettingSyntax(), new HeidenhainDatumShiftSyntax(),
        ];
}
