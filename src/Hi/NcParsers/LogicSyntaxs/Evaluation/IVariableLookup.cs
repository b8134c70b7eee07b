namespace Hi.NcParsers.LogicSyntaxs.Evaluation
{
    /// <summary>
    /// 実行時に変数を取得するためのルックアップインターフェースです。
    /// </summary>
    public interface IVariableLookup
    {
        /// <summary>
        /// 変数名に対応する値を取得します。
        /// </summary>
        /// <param name="key"> 変数名 </param>
        /// <returns> 値（取得できない場合は null） </returns>
        double? Get(string key);
    }
}
