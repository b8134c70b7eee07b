using System.Text.Json.Nodes;
using App.Localization;

namespace Hi.NcParsers.Keywords;

/// <summary>
/// The feedrate section of a piece (<see cref="IFeedrateDef"/>): the value, its term (per minute or per
/// revolution), the unit of the term and whether the block stated the value.
/// </summary>
public static class Feedrate
{
    /// <summary>Section key of the feedrate state.</summary>
    public static string Key => StringTable.CachedText217();
    public static string ValueKey => StringTable.CachedText446();
    public static string TermKey => StringTable.CachedText447();
    public static string UnitKey => StringTable.CachedString2848();
    public static string StatedKey => StringTable.CachedString2315();
    /// <summary>Term of a feedrate per minute (mm/min).</summary>
    public static string PerMinuteTerm => StringTable.CachedText508();
    /// <summary>Term of a feedrate per spindle revolution (mm/rev).</summary>
    public static string PerRevolutionTerm => StringTable.EQ();

    /// <summary>Unit of a feedrate term.</summary>
    public static string GetUnit(string term) => term == PerRevolutionTerm ? "mm/rev" : "mm/min";

    /// <summary>Whether the piece's block stated its feedrate.</summary>
    public static bool IsStatedOn(JsonObject json) => json?[Key]?[StatedKey] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>Writes a feedrate section.</summary>
    public static void Set(JsonObject json, double value, string term, bool stated)
        => json[Key] = new JsonObject
        {
            [ValueKey] = value,
            [TermKey] = term,
            [UnitKey] = GetUnit(term),
            [StatedKey] = stated,
        };
}
