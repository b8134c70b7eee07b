/*
 * Assembles the syntax sets that the NC parser uses for two controller dialects. GeneralSyntaxKit
 * creates fresh ParameterizedFlagSyntax objects on every property read, for eight shared G-code
 * commands, each built with the variable prefix the kit was given. HeidenhainSyntaxUtil and
 * MazakSyntaxUtil are static holders whose static constructors run once. Each builds its
 * dialect-specific syntaxes, adds the syntaxes from a kit made with its own prefix, and stores the
 * result as GeneralSyntaxList. The Mazak set reuses the comment syntax and several command
 * syntaxes from FanucSyntaxUtil, so reading them forces FanucSyntaxUtil's static initialization
 * while MazakSyntaxUtil is being initialized.
 */
using DrameLio.SoftParsers.SyntaxBased;
using DrameLio.SoftParsers.SyntaxBased.ArcSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.CommentSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.DigitSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs.CyclDefSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.IndexSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.MaterialHandlingSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.MetaSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.MiscFueSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.MiscGcSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.MiscKkSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.MiscMhiSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.MiscMtsSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.MiscOkumaSyntaxs;
using System.Collections.Generic;

namespace DrameLio.SoftParsers.Syntaxs {
    /// <summary>
    /// 汎用構文群組。
    /// </summary>
    public class GeneralSyntaxKit {
        /// <summary>
        /// 先頭に付ける接頭辞を示す。
        /// </summary>
        string varPrefix;
        /// <summary>
        /// 先頭に付ける接頭辞を取得または設定する。
        /// </summary>
        public string VarPrefix {
            // VarPrefix is read each time a syntax property is evaluated. Changing it after
            // construction therefore affects only syntaxes built afterwards; objects already
            // returned keep the prefix string they were given.
            get => varPrefix;
            set => varPrefix = value;
        }
        /// <summary>
        /// 事前に先頭に付ける接頭辞を渡す必要がある。
        /// </summary>
        public GeneralSyntaxKit(string varPrefix) => VarPrefix = varPrefix;

        #region Method

        /// <summary>
        /// パラメータ化フラグ構文
        /// </summary>
        public List<ParameterizedFlagSyntax> ParameterizedFlagSyntaxList => [.. new ParameterizedFlagSyntax[] {
            G4Syntax,
            G28Syntax,
            G41G42Syntax,
            G43G44Syntax,
            G52Syntax,
            G68Syntax,
            G68p2Syntax,
            CannedCycleSyntax,
        }];

        /// <summary>
        /// 時間指令
        /// </summary>
        public ParameterizedFlagSyntax G4Syntax => new([], [NcText.G4Flag()], [NcText.ArgD(), NcText.ArgA(), NcText.ArgE()], VarPrefix, [NcText.EndTokenA(), NcText.EndTokenB()]);

        /// <summary>
        /// 自動原点復帰。
        /// </summary>
        public ParameterizedFlagSyntax G28Syntax => new([], [NcText.G28Flag()], [NcText.ArgA(), NcText.ArgB(), NcText.ArgC(), NcText.ArgF(), NcText.ArgG(), NcText.ArgH()], VarPrefix, [NcText.EndTokenA(), NcText.EndTokenB(), NcText.ArgM(), NcText.ArgE()]);

        /// <summary>
        /// 工具径補正。
        /// </summary>
        public ParameterizedFlagSyntax G41G42Syntax => new([], [NcText.G41G42FlagA(), NcText.G41G42FlagB()], [NcText.G41G42Arg()], VarPrefix, [NcText.EndTokenA(), NcText.EndTokenB(), NcText.ArgA(), NcText.ArgB(), NcText.ArgC()]);

        /// <summary>
        /// 工具長補正。
        /// </summary>
        public ParameterizedFlagSyntax G43G44Syntax => new([], [NcText.G43G44FlagA(), NcText.G43G44FlagB(), NcText.G43G44FlagC()], [NcText.G43G44Arg()], VarPrefix, [NcText.EndTokenA(), NcText.EndTokenB(), NcText.ArgA(), NcText.ArgB(), NcText.ArgC()]);

        /// <summary>
        /// ローカルな座標配置指令。
        /// </summary>
        public ParameterizedFlagSyntax G52Syntax => new([], [NcText.G52Flag()], [NcText.ArgA(), NcText.ArgB(), NcText.ArgC()], VarPrefix, [NcText.EndTokenA(), NcText.EndTokenB(), NcText.ArgM(), NcText.ArgE()]);

        /// <summary>
        /// 三次元座標変換
        /// </summary>
        public ParameterizedFlagSyntax G68Syntax => new([], [NcText.G68Flag()], [NcText.ArgA(), NcText.ArgB(), NcText.ArgC(), NcText.ArgI(), NcText.ArgJ(), NcText.ArgK(), NcText.ArgL()], VarPrefix, [NcText.EndTokenA(), NcText.EndTokenB(), NcText.ArgM(), NcText.ArgE()]);

        /// <summary>
        /// ４軸フレーム
        /// </summary>
        public ParameterizedFlagSyntax G68p2Syntax => new([], [NcText.G68p2Flag()], [NcText.ArgA(), NcText.ArgB(), NcText.ArgC(), NcText.ArgI(), NcText.ArgJ(), NcText.ArgK()], VarPrefix, [NcText.EndTokenA(), NcText.EndTokenB(), NcText.ArgM(), NcText.ArgE()]);

        /// <summary>
        /// 穴あけサイクル。
        /// </summary>
        public ParameterizedFlagSyntax CannedCycleSyntax => new([], [NcText.CannedCycleFlagA(), NcText.CannedCycleFlagB(), NcText.CannedCycleFlagC(), NcText.CannedCycleFlagD(), NcText.CannedCycleFlagE()], [NcText.ArgC(), NcText.ArgL(), NcText.ArgD(), NcText.HeidenhainVarPrefix(), NcText.ArgK(), NcText.ArgM()], VarPrefix, [NcText.EndTokenA(), NcText.EndTokenB(), NcText.ArgA(), NcText.ArgB()]);
        #endregion
    }

    /// <summary>
    /// Heidenhain用の構文群組。
    /// </summary>
    public static class HeidenhainSyntaxUtil {
        /// <summary>
        /// 変数名に付くタグを示す。
        /// </summary>
        public const string VarTag = "Q";

        #region Field
        /// <summary>
        /// 注釈構文を格納する。
        /// </summary>
        static SequentialSyntax commentSyntax;
        /// <summary>
        /// 汎用構文を格納する。
        /// </summary>
        static readonly List<INcSyntax> generalSyntaxList;
        /// <summary>
        /// フラグ構文を格納する。
        /// </summary>
        static readonly FlagSyntax flagSyntax;
        /// <summary>
        /// タグ設定構文を示す。
        /// </summary>
        static readonly TagSetupSyntax fTagSetupSyntax;
        #endregion
        #region Property 
        /// <summary>
        /// 注釈構文を取得または設定する。
        /// </summary>
        public static SequentialSyntax CommentSyntax {
            // The setter replaces only this field. GeneralSyntaxList already holds the object
            // captured when the static constructor ran, so a comment syntax assigned here does not
            // show up in that list.
            get => commentSyntax;
            set => commentSyntax = value;
        }

        /// <summary>
        /// 普遍的な構文を取得する。
        /// </summary>
        public static List<INcSyntax> GeneralSyntaxList => generalSyntaxList;
        /// <summary>
        /// フラグ構文を取得する。
        /// </summary>
        public static FlagSyntax FlagSyntax => flagSyntax;
        /// <summary>
        /// タグ設定構文を取得する。
        /// </summary>
        public static TagSetupSyntax FTagSetupSyntax => fTagSetupSyntax;
        #endregion

        #region Constructor
        /// <summary>
        /// 基本的な数値構文を示す静的構成子。
        /// </summary>
        static HeidenhainSyntaxUtil() {
            // Groups three comment forms in one sequential syntax: a tail comment keyed by the
            // first block-delete indication, a quoted comment, and a tail comment keyed by the
            // second indication.
            commentSyntax = new([
                new TailCommentSyntax(NcText.BlockDeleteIndication()),
                new QuoteCommentSyntax(),
                new TailCommentSyntax(NcText.BlockDeleteIndication2())
            ]);
            // The same instance is stored for the FlagSyntax property and added to the list below,
            // so both refer to one object.
            flagSyntax = new FlagSyntax([NcText.NumberedFlagHead()], [NcText.HeidenhainFlagA(), NcText.HeidenhainFlagB()]);
            // Built from an empty leading token list, the M argument and the Heidenhain variable
            // prefix. Like flagSyntax, this instance is also shared with the list.
            fTagSetupSyntax = new(
                [],
                [NcText.ArgM()],
                NcText.HeidenhainVarPrefix());
            // The list keeps insertion order, so anything that walks GeneralSyntaxList meets the
            // comment syntax first and the numbered-flag syntax last.
            List<INcSyntax> sl = [];
            // The property returns the value assigned just above, because nothing can change it
            // before the static constructor finishes.
            sl.Add(CommentSyntax);

            sl.Add(new HeadIndexSyntax(NcText.HeidenhainIndexHead()));
            sl.Add(new CsScriptSyntax());
            // A new kit built with the Heidenhain prefix supplies eight syntaxes: G4, G28,
            // G41/G42, G43/G44, G52, G68, G68.2 and canned cycles, appended in kit order. The kit
            // builds new objects on every read, so these instances belong only to this list.
            foreach (var syntax in new GeneralSyntaxKit(NcText.HeidenhainVarPrefix()).ParameterizedFlagSyntaxList) {
                sl.Add(syntax);
            }

            // Heidenhain-specific block syntaxes follow the shared G-code syntaxes.
            sl.Add(new HeidenhainProgramSyntax());
            sl.Add(new HeidenhainBlkFormSyntax());
            sl.Add(new HeidenhainCallSyntax());
            sl.Add(new HeidenhainLblSyntax());
            sl.Add(new HeidenhainFnSyntax());
            sl.Add(new HeidenhainCyclDefSyntax());
            sl.Add(new HeidenhainDatumSettingSyntax());
            sl.Add(new HeidenhainDatumShiftSyntax());
            // These are the same objects that the FlagSyntax and FTagSetupSyntax properties
            // return, placed after the Heidenhain block syntaxes.
            sl.Add(FlagSyntax);
            sl.Add(FTagSetupSyntax);
            sl.Add(new HeidenhainLSyntax());
            sl.Add(new HeidenhainPlaneSyntax());
            sl.Add(new HeidenhainToolCallSyntax());
            // A generic numbered-flag syntax with the numbered-flag head and both end tokens is
            // placed last in the list.
            sl.Add(new NumberedFlagSyntax([NcText.NumberedFlagHead()], [NcText.EndTokenA(), NcText.EndTokenB()], true));
            // Copies the working list into the field once. The getter then returns this single
            // List instance, so a change that any caller makes through GeneralSyntaxList is seen
            // by every later reader.
            generalSyntaxList = [.. sl];
        }
        #endregion
    }

    /// <summary>
    /// Mazak用の構文群組。
    /// </summary>
    public static class MazakSyntaxUtil {
        /// <summary>
        /// 変数名に付くタグを示す。
        /// </summary>
        public const string VarTag = "#";

        #region Field
        /// <summary>
        /// 注釈構文を格納する。
        /// </summary>
        static SequentialSyntax commentSyntax;
        /// <summary>
        /// 汎用構文を格納する。
        /// </summary>
        static readonly List<INcSyntax> generalSyntaxList;
        /// <summary>
        /// タグ付き構文を格納する。
        /// </summary>
        static readonly ParameterizedFlagSyntax g10p9Syntax;
        #endregion
        #region Property        
        /// <summary>
        /// 注釈構文を取得または設定する。
        /// </summary>
        public static SequentialSyntax CommentSyntax {
            // As in the Heidenhain holder, assigning a new value here leaves the entry already
            // placed in GeneralSyntaxList unchanged.
            get => commentSyntax;
            set => commentSyntax = value;
        }

        /// <summary>
        /// 普遍的な構文を取得する。
        /// </summary>
        public static List<INcSyntax> GeneralSyntaxList => generalSyntaxList;
        /// <summary>
        /// タグ付き構文を取得する。
        /// </summary>
        public static ParameterizedFlagSyntax G10p9Syntax => g10p9Syntax;
        #endregion
        #region Constructor
        /// <summary>
        /// 基本的な数値構文を示す静的構成子。
        /// </summary>
        static MazakSyntaxUtil() {
            // Takes FanucSyntaxUtil's comment syntax instead of building one. Reading it triggers
            // FanucSyntaxUtil's static initialization before this constructor continues.
            commentSyntax = FanucSyntaxUtil.CommentSyntax;
            // The G10.9 syntax has a single flag, only the A argument, the Mazak variable prefix
            // and both end tokens. It is stored for the G10p9Syntax property and is also added to
            // the list.
            g10p9Syntax = new(
                [],
                [NcText.G10p9Flag()],
                [NcText.ArgA()],
                NcText.MazakVarPrefix(),
                [NcText.EndTokenA(), NcText.EndTokenB()]);
            // Follows the same order as the Heidenhain list: comment, head index, script, the
            // shared kit syntaxes, then dialect commands, with the numbered-flag syntax last.
            var sl = new List<INcSyntax>();
            sl.Add(CommentSyntax);

            sl.Add(new HeadIndexSyntax(NcText.MazakIndexHead()));
            sl.Add(new CsScriptSyntax());
            // This kit is built with the Mazak prefix, so its eight syntaxes carry the Mazak
            // prefix rather than the Heidenhain one.
            foreach (var syntax in new GeneralSyntaxKit(NcText.MazakVarPrefix()).ParameterizedFlagSyntaxList) {
                sl.Add(syntax);
            }

            // Takes these syntaxes from FanucSyntaxUtil as they stand, so the Mazak list holds
            // whatever objects those properties return at this moment.
            sl.Add(FanucSyntaxUtil.M98Syntax);
            sl.Add(FanucSyntaxUtil.M99Syntax);

            sl.Add(FanucSyntaxUtil.G65Syntax);
            sl.Add(FanucSyntaxUtil.G66Syntax);

            // G10.9 is the only command syntax in this list built by MazakSyntaxUtil itself; G54.1
            // beside it comes from FanucSyntaxUtil.
            sl.Add(G10p9Syntax);
            sl.Add(FanucSyntaxUtil.G54p1Syntax);
            sl.Add(new NumberedFlagSyntax([NcText.NumberedFlagHead()], [NcText.EndTokenA(), NcText.EndTokenB()], true));

            // Copies the list into the field once. As with Heidenhain, every caller of
            // GeneralSyntaxList receives this same shared instance.
            generalSyntaxList = [.. sl];
        }
        #endregion
    }
}
