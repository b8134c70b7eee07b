using Hi.Common.Messages;
using Hi.Geom;

namespace Hi.Milling.Cutters;

public partial class MillingCutter
{
    public enum ShankMassAssignmentModeEnum
    {
        /// <summary>The shank mass follows the inner beam and the shank geometry.</summary>
        Estimated,
        /// <summary>The shank mass is <see cref="ShankMass_g"/>.</summary>
        Manual,
    }

    public ShankMassAssignmentModeEnum ShankMassAssignmentMode { get; set; }

    /// <summary>Mass of the cutter from the tip to the top when assigned manually.</summary>
    public double ShankMass_g { get; set; } = double.NaN;

    /// <summary>The profile that carries the mass of the given mode: the shank for insert cutters, else the fluted part.</summary>
    public List<PairZr> GetZrListForMode(IntegralModeEnum mode)
        => mode == IntegralModeEnum.InsertEnd ? GetShankSectionZrList() : GetZrList();

    /// <summary>Issues of the shaper profile that leave the cutter without geometry.</summary>
    public List<string> GetShaperProfileIssues()
    {
        var r = new List<string>();
        if (ShaperProfile == null) { r.Add(nameof(ShaperProfile)); return r; }
        if (ShaperProfileRefusesGeometry) r.Add(nameof(ShaperProfileRefusesGeometry));
        var zrs = GetZrList();
        if (zrs == null || zrs.Count < 2) r.Add(nameof(GetZrList));
        else if (zrs.Any(d => !double.IsFinite(d.Z) || !double.IsFinite(d.R) || d.R < 0)) r.Add(nameof(PairZr));
        return r;
    }

    public int ReportShaperProfileIssues(IProgress<IMessage> progress, string key)
    {
        var issues = GetShaperProfileIssues();
        foreach (var issue in issues)
            progress.ConfigurationWarning(key + nameof(ShaperProfile), $"{key}{issue}");
        return issues.Count;
    }

    /// <summary>Reports an upper beam that is missing or does not rise above the flutes.</summary>
    public int ReportUpperBeamGeometryIssues(IProgress<IMessage> progress, string key)
    {
        var reason = GetUpperBeamNoListReason();
        if (reason == ShankThermalNoListReason.None) return 0;
        progress.ConfigurationWarning(key + nameof(UpperBeamGeom), $"{key}{reason}");
        return 1;
    }

    ShankThermalNoListReason GetUpperBeamNoListReason()
    {
        var flute = GetZrList();
        if (flute == null || flute.Count < 2 || InnerBeamProfile?.GetZrList() is not { Count: > 1 }) return ShankThermalNoListReason.NoFluteProfileOrInnerBeam;
        if (!(flute[^1].Z > flute[0].Z)) return ShankThermalNoListReason.FluteHeight;
        var shank = GetShankSectionZrList();
        if (shank.Count < 2 || shank[^1].Z <= flute[^1].Z) return ShankThermalNoListReason.UpperBeamNotAboveFlute;
        return ShankThermalNoListReason.None;
    }

    static double GetVolume_mm3(IReadOnlyList<PairZr> zrs)
    {
        double v = 0;
        for (int i = 1; i < (zrs?.Count ?? 0); i++)
            v += Math.PI * (zrs[i].Z - zrs[i - 1].Z) * (zrs[i].R * zrs[i].R + zrs[i].R * zrs[i - 1].R + zrs[i - 1].R * zrs[i - 1].R) / 3;
        return v;
    }

    /// <summary>The mass-equivalent profile of the cutter (flutes then shank) and, where there is none, the reason.</summary>
    public sealed class ShankMassShape
    {
        readonly List<PairZr> poly;
        readonly ShankThermalNoListReason reason;
        internal ShankMassShape(List<PairZr> poly, ShankThermalNoListReason reason) { this.poly = poly; this.reason = reason; }
        public List<PairZr> GetPoly() => poly;
        public ShankThermalNoListReason GetNoListReason() => reason;
    }

    /// <summary>
    /// Mass range of a manual shank mass: from the inner beam core to the flute envelope, each with the upper beam above.
    /// </summary>
    bool TryGetMassRange(out double lower_g, out double upper_g, out ShankThermalNoListReason reason)
    {
        lower_g = upper_g = double.NaN;
        reason = GetUpperBeamNoListReason();
        if (reason != ShankThermalNoListReason.None) return false;
        double density = ShankMaterial?.Density_gdmm3 ?? double.NaN;
        if (!(density > 0)) { reason = ShankThermalNoListReason.Density; return false; }
        double top = GetZrList()[^1].Z;
        double core = GetVolume_mm3(GetZrListUpToHeight(InnerBeamProfile.GetZrList(), top));
        if (!(core > 0)) { reason = ShankThermalNoListReason.CoreVolume; return false; }
        double envelope = GetVolume_mm3(GetZrList());
        if (!(envelope > core)) { reason = ShankThermalNoListReason.FluteEnvelopeVolume; return false; }
        double upper = GetVolume_mm3(GetShankSectionZrList());
        lower_g = (core + upper) * density;
        upper_g = (envelope + upper) * density;
        return true;
    }

    public ShankMassShape GetShankMassShape()
    {
        if (!TryGetMassRange(out var lower, out var upper, out var reason)) return new(null, reason);
        var flute = GetZrList();
        double ratio = 0;
        if (ShankMassAssignmentMode == ShankMassAssignmentModeEnum.Manual)
        {
            if (!(ShankMass_g > 0)) return new(null, ShankThermalNoListReason.MassNotPositive);
            double upperBeam_g = GetVolume_mm3(GetShankSectionZrList()) * ShankMaterial.Density_gdmm3;
            if (!(ShankMass_g > upperBeam_g)) return new(null, ShankThermalNoListReason.MassNotAboveUpperBeam);
            ratio = Math.Clamp((ShankMass_g - lower) / (upper - lower), 0, 1);
        }
        var inner = InnerBeamProfile.GetZrList();
        var poly = flute.Select(d =>
        {
            double rc = PairZrUtil.GetMaxRByZ(inner, d.Z);
            if (double.IsNaN(rc)) rc = 0;
            return new PairZr(d.Z, Math.Sqrt(rc * rc + ratio * (d.R * d.R - rc * rc)));
        }).ToList();
        poly.AddRange(GetShankSectionZrList().Where(d => d.Z > flute[^1].Z));
        if (poly.Any(d => !double.IsFinite(d.R))) return new(null, ShankThermalNoListReason.InvalidNodes);
        return new(poly, ShankThermalNoListReason.None);
    }

    /// <summary>For a manual shank mass, whether it lies in its range and the range; false where there is nothing to judge.</summary>
    public bool TryGetShankMassShape(out bool inRange, out double mass_g, out double lower_g, out double upper_g)
    {
        inRange = false;
        mass_g = ShankMass_g;
        if (ShankMassAssignmentMode != ShankMassAssignmentModeEnum.Manual || IntegralMode == IntegralModeEnum.InsertEnd
            || !TryGetMassRange(out lower_g, out upper_g, out _))
        {
            lower_g = upper_g = double.NaN;
            return false;
        }
        inRange = mass_g >= lower_g && mass_g <= upper_g;
        return true;
    }

    public static void ReportShankMassShapeWarning(IProgress<IMessage> progress, bool inRange, double mass_g, double lower_g, double upper_g, string key)
    {
        if (inRange) return;
        var shapeClass = mass_g < lower_g ? ShankMassShapeClass.CustomBelowRange : ShankMassShapeClass.CustomAboveRange;
        progress.ConfigurationWarningFmt(key + shapeClass, $"{key}{shapeClass} {mass_g} [{lower_g}, {upper_g}]");
    }
}
