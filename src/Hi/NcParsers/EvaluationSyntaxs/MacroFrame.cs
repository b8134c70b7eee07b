using System.Text.Json.Nodes;

namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>
    /// The macro frame a piece runs in: 0 for the main program, otherwise the file index of the
    /// called macro body. Local variables (#1-#33) belong to one frame.
    /// </summary>
    public static class MacroFrame
    {
        public const string Key = nameof(MacroFrame);

        public static int Get(JsonObject json) => json?[Key] is JsonValue v && v.TryGetValue(out int i) ? i : 0;

        public static void Set(JsonObject json, int frame) => json[Key] = frame;
    }
}
