/*
 * Builds the Syntec syntax list on the # variable tag, reusing the comment syntax and the M98,
 * M99, G65, G66 and G54p1 syntaxes owned by FanucSyntaxUtil.
 */
using Hi.Common;
using DrameLio.SoftParsers.Raws;
using DrameLio.SoftParsers.SyntaxBased;
using DrameLio.SoftParsers.SyntaxBased.IndexSyntaxs;

namespace DrameLio.SoftParsers.Syntaxs
{
    public static class SyntecSyntaxUtil
    {
        public const string VarTag = "#";

        /// <summary>
        /// The Fanuc instance reference is copied once at type initialization. Later assignments to
        /// either property do not affect the other property or GeneralSyntaxList.
        /// </summary>
        public static SequentialSyntax CommentSyntax { get; set; } = FanucSyntaxUtil.CommentSyntax;

        public static List<INcSyntax> GeneralSyntaxList { get; } =
        [
            CommentSyntax,
            new HeadIndexSyntax(IndexSyntaxUtil.CommentHead),
            new CsScriptSyntax(),
            .. new GeneralSyntaxKit(VarTag).ParameterizedFlagSyntaxList,

            FanucSyntaxUtil.M98Syntax,
            FanucSyntaxUtil.M99Syntax,
            FanucSyntaxUtil.G65Syntax,
            FanucSyntaxUtil.G66Syntax,
            FanucSyntaxUtil.G54p1Syntax,

            new NumberedFlagSyntax
            (
                new string[] { FanucSyntaxUtil.H },
                new string[] { FanucSyntaxUtil.D, FanucSyntaxUtil.T },
                true
            ),
        ];
    }
}
