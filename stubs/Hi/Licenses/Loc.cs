// Stand-in for the licence/lease service (Hi.Licenses): it always refuses (no lease, no steps, no plan features).
namespace Hi.Licenses
{
    /// <summary>Localized texts of the service; each is a placeholder naming its key.</summary>
    public static class Loc
    {
        public static string T(string key) => key;
    }
}
