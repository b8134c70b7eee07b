using Hi.Common.FileLines;
using System.Text.RegularExpressions;

namespace DrameLio.SoftParsers.Raws
{
    /// <summary>
    /// HeidenhainNcRawBlocker<br/>
    /// ==========<br/>
    /// Heidenhain 旋削NC に特有のルールを追加した<br/>
    /// <see cref="INcRawBlocker"/> の派生クラスです。
    /// </summary>
    /// <remarks>
    /// 基本的には<br/>
    /// <see cref="SingleLineNcRawBlocker"/> と同様ですが<br/>
    /// このクラスでは、先頭から見て<br/>
    /// N**** と表現されている文字列については<br/>
    /// 先頭4桁が一致する文字数に限っては<br/>
    /// ひとかたまりのブロックにしています。
    /// </remarks>
    public class HeidenhainNcRawBlocker : INcRawBlocker
    {
        private List<string> EscapeSentences => _escapeSentences;

        /// <summary>
        /// Heidenhain でのマニュアル生成ファイルでは<br/>
        /// ツールパスにコメントとせずコードを残しており<br/>
        /// とはいえたまに更新忘れや指定忘れがあるので<br/>
        /// コメント記述の方を正としている。<br/>
        /// また、座標上の問題となるコードが存在している。<br/>
        /// これらはパース段階で除外している<br/>
        /// C** 及び Z** はサイクル使用を宣言しているが<br/>
        /// 値を持つかは分からないのでそもそも無視している<br/>
        /// </summary>
        private readonly List<string> _escapeSentences = new List<string>()
        {
            "M8", "M9", "M12", "M13", "M15", "M16",
            "G15", "G22", "G23", "G53",
            "C**", "Z**", "GOTO1", "GOTO-1", "AXIS"
        };
        private readonly string _name = SoftNcUtil.HeidenhainNCP120RawBlocker;
        public HeidenhainNcRawBlocker() { }
        public string Name => _name;
        private string Group(string text, string startText)
        {
            return Regex.Match(text, SoftNcUtil.RegexFlagPrefix + Regex.Escape(startText) + SoftNcUtil.RegNInBracket, RegexOptions.IgnoreCase).Value;
        }

        public void GetBlock(LinkedListNode<IndexedFileLine> srcNode,
            out LinkedListNode<IndexedFileLine>? beginNode, out LinkedListNode<IndexedFileLine>? endNode)
        {
            // beginNode は事実上 srcNode で方針は固まった
            var srcLine = srcNode.Value.Line;
            var cmd = string.Join(SoftNcUtil.SpaceString, EscapeSentences.Select(x => Regex.Escape(x)));
            var removeMatch = Regex.Match(srcLine, SoftNcUtil.RegexFlagPrefix + cmd + SoftNcUtil.RegTrailingWhitespaces, RegexOptions.IgnoreCase);
            if (removeMatch.Success is true)
            {
                beginNode = srcNode;
                endNode = srcNode.Next;
                var groupBegin = removeMatch.Value;
                var nowGroup = Group(srcLine, groupBegin);
                var nextNode = srcNode.Next;
                while (nextNode is not null)
                {
                    var nextGroup = Group(nextNode.Value.Line, groupBegin);
                    if (nowGroup != nextGroup) { break; }
                    nextNode = nextNode.Next;
                    endNode = nextNode;
                }
                return;
            }

            beginNode = srcNode;
            endNode = srcNode.Next;
            return;
        }
    }
}
