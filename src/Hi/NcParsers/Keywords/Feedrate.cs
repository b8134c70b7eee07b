using App.Localization;

namespace Hi.NcParsers.Keywords;

/// <summary>
/// Feedrate terms and their units.
/// </summary>
public static class Feedrate
{
    /// <summary>The unit of a feedrate term: per spindle revolution for the per-revolution term, else per minute.</summary>
    public static string GetUnit(string term) => term == StringTable.EQ() ? "mm/rev" : "mm/min";
}
