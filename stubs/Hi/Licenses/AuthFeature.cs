// Stand-in for the licence/lease service (Hi.Licenses): it always refuses (no lease, no steps, no plan features).
namespace Hi.Licenses
{
    public enum AuthFeature
    {
        system_runner,
    }
}
