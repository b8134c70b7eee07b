// Stand-in for the licence/lease service (Hi.Licenses): it always refuses (no lease, no steps, no plan features).
namespace Hi.Licenses
{
    /// <summary>Licence type as core.dll answers it (an int; 0 is unlicensed).</summary>
    public enum LicenseType
    {
        Unlicensed = 0,
    }
}
