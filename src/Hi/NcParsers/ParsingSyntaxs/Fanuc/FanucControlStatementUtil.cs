namespace Hi.NcParsers.ParsingSyntaxs.Fanuc
{
    /// <summary>Regex pieces shared by the Fanuc macro control statements (IF, GOTO, WHILE).</summary>
    internal static class FanucControlStatementUtil
    {
        /// <summary>A bracketed expression with nested brackets, e.g. [#1 GT [#2+1]].</summary>
        internal const string BracketExpr = @"\[(?>[^\[\]]+|\[(?<d>)|\](?<-d>))*(?(d)(?!))\]";
    }
}
