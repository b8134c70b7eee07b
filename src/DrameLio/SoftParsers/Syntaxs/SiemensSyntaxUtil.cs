/*
 * Builds the Siemens syntax set around the R variable tag. Its comment syntax accepts only the
 * percent head and single tail forms, and its ordered list adds index, script, parameterized flag
 * and numbered flag syntaxes.
 */
using DrameLio.SoftParsers.Raws;
using DrameLio.SoftParsers.SyntaxBased;
using DrameLio.SoftParsers.SyntaxBased.CommentSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.IndexSyntaxs;

namespace DrameLio.SoftParsers.Syntaxs
{
    public static class SiemensSyntaxUtil
    {
        public const string VarTag = "R";

        public static SequentialSyntax CommentSyntax { get; set; } = new
        (
            new INcSyntax[]
            {
                new HeadPercentCommentSyntax(),
                new TailCommentSyntax(TailCommentSyntax.GetSingleCommentHead()),
            }
        );

        public static FlagSyntax FlagSyntax { get; } = new FlagSyntax
        (
            new string[] { FanucSyntaxUtil.H },
            new string[] { FanucSyntaxUtil.M, FanucSyntaxUtil.G, FanucSyntaxUtil.CALL }
        );

        /// <summary>
        /// CommentSyntax and FlagSyntax are read during initialization, so they must stay declared
        /// above this list. The same FlagSyntax instance also appears in
        /// NcSyntaxUtil.MixedNcSyntaxList.
        /// </summary>
        public static List<INcSyntax> GeneralSyntaxList { get; } =
        [
            CommentSyntax,
            new HeadIndexSyntax(IndexSyntaxUtil.CommentHead),
            new CsScriptSyntax(),
            .. new GeneralSyntaxKit(VarTag).ParameterizedFlagSyntaxList,
            FlagSyntax,

            new NumberedFlagSyntax
            (
                new string[] { FanucSyntaxUtil.H },
                new string[] { FanucSyntaxUtil.D, FanucSyntaxUtil.T },
                true
            ),
        ];
    }
}
