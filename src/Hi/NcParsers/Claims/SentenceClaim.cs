using System.Collections.Generic;

namespace Hi.NcParsers.Claims
{
    /// <summary>
    /// 文クレームを表現するクラスです。
    /// </summary>
    /// <remarks>
    /// 文の作用を区分した構造物であると言えます。<br/>
    /// 文の解析結果の積み上げの役割を果たします。<br/>
    /// クレームの示し方の集積です。
    /// </remarks>
    [Obsolete]
    public class SentenceClaim : IClaim
    {
        /// <summary>
        /// クレームの一覧
        /// </summary>
        public List<IClaim> ClaimList => claimList;

        /// <summary>
        /// The list is created once and never replaced, so callers holding ClaimList keep seeing
        /// later additions.
        /// </summary>
        private readonly List<IClaim> claimList = new List<IClaim>();
    }
}
