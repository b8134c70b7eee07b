namespace Hi.Physics;

/// <summary>Coating material constants.</summary>
public static class CoatingMaterial
{
    /// <summary>Friction coefficient taken when a cutter gives no surface material: that of the cemented-carbide preset.</summary>
    public static double DefaultFrictionCoefficient => CutterMaterial.WC_Co6_800nm.FrictionCoefficient;
}
