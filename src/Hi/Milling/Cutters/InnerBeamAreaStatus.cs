/*
 * Immutable status record whose init-only properties are set by object initializers; the four
 * doubles start as NaN.
 */
namespace Hi.Milling.Cutters
{
    public sealed record InnerBeamAreaStatus
    {
        public InnerBeamAreaStatus()
        {
            // NaN marks a value as not set, distinct from zero; test it with double.IsNaN, since
            // NaN == NaN is false.
            RadiusRatio = double.NaN;
            MassRadiusRatio = double.NaN;
            MassRangeLower_g = double.NaN;
            MassRangeUpper_g = double.NaN;
        }

        public InnerBeamAreaSource Source { get; init; }

        public double RadiusRatio { get; init; }

        public double MassRadiusRatio { get; init; }

        public ShankMassShapeClass MassClass { get; init; }

        public ShankThermalNoListReason NoNodeListReason { get; init; }

        public double MassRangeLower_g { get; init; }

        public double MassRangeUpper_g { get; init; }
    }
}
