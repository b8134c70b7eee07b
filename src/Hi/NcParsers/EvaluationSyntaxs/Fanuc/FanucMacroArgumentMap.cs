namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>Argument specification of a macro call (G65/G66): argument address to local variable number.</summary>
    public static class FanucMacroArgumentMap
    {
        public static IReadOnlyDictionary<string, int> Map { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = 1, ["B"] = 2, ["C"] = 3, ["I"] = 4, ["J"] = 5, ["K"] = 6, ["D"] = 7, ["E"] = 8, ["F"] = 9,
            ["H"] = 11, ["M"] = 13, ["Q"] = 17, ["R"] = 18, ["S"] = 19, ["T"] = 20, ["U"] = 21, ["V"] = 22,
            ["W"] = 23, ["X"] = 24, ["Y"] = 25, ["Z"] = 26,
        };
    }
}
