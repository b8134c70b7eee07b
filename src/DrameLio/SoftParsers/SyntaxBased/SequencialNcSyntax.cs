/*
 * Chains several syntax steps into one. ToArranged hands the input object to the first step,
 * passes each step's result to the next, and returns the last result. The list order is the order
 * in which the steps are applied, and with no steps the input comes back unchanged.
 */
using DrameLio.SoftParsers.Syntaxs;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.SyntaxBased
{
    /// <summary>
    /// SequencialNcSyntax<br/>
    /// ==========<br/>
    /// このクラスは、<see cref="INcSyntax"/> クラスを<br/>
    /// 順次動作させる処理を行うクラスです。<br/>
    /// 最初に与えられた JsonObject を順次変化させ、<br/>
    /// 最終形の JsonObject を得ます。
    /// </summary>
    public class SequencialNcSyntax : INcSyntax
    {
        public List<INcSyntax> NcSyntaxes => _ncSyntaxes;

        private readonly List<INcSyntax> _ncSyntaxes = new List<INcSyntax>();
        private string _name = SoftNcUtil.NotSetName;
        public SequencialNcSyntax() { }
        public SequencialNcSyntax(IEnumerable<INcSyntax> ncSyntaxes)
        {
            // ToList copies the given sequence into a new list, so later changes to the caller's
            // collection are not seen here.
            _ncSyntaxes = ncSyntaxes.ToList();
        }
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public JsonObject ToArranged(JsonObject src)
        {
            JsonObject jsonObject = src;
            foreach (var item in NcSyntaxes)
            {
                jsonObject = item.ToArranged(jsonObject);
            }
            return jsonObject;
        }
    }
}
