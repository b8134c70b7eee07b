namespace Hi.MillingForces.ProfileMillingParas
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ProfileMillingParaMapRapidProtoXN_v2
    {
        public const string XName = nameof(XName);
    }
}
