/*
 * Holds the constants of a structural material and moves them to and from XML. Reg lets the
 * XFactory build one from an element named by XName. The XElement constructor reads each constant
 * by its property name, passing in the property's present value. MakeXmlSource writes the same
 * element names back. Thermal values and density start as NaN, so HasThermalConstants stays false
 * until conductivity, capacity and density are all given. The per-millimetre properties are views
 * over the stored per-metre and per-cm³ values, not separate state.
 */
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>Material of a structural part (e.g. a cutter shank): elastic, strength and thermal constants.</summary>
public class StructureMaterial : IStructureMaterial
{
    public static string XName => nameof(StructureMaterial);

    /// <summary>
    /// A null factory means XFactory.Default is used; TryAdd leaves a generator already registered
    /// under XName in place.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new StructureMaterial(src));
    }

    public string Name { get; set; }
    public string Note { get; set; }
    public double ElasticModulus_GPa { get; set; }
    public double PoissonRatio { get; set; }
    /// <summary>
    /// NaN marks a strength that is not given; StressLimit_MPa skips a strength that is NaN or not
    /// above zero, so yield NaN with tensile 900 gives 900.
    /// </summary>
    public double TensileStrength_MPa { get; set; } = double.NaN;
    public double YieldStrength_MPa { get; set; } = double.NaN;
    /// <summary>Thermal expansion coefficient (1e-6/K).</summary>
    public double ThermalExpansionCoefficient_dMK { get; set; }
    public double HeatConductivity_WdmK { get; set; } = double.NaN;
    public double HeatCapacity_JdgK { get; set; } = double.NaN;
    public double Density_gdcm3 { get; set; } = double.NaN;
    /// <summary>
    /// Example: a stored 50 W/(m·K) reads as 0.05 W/(mm·K), and setting 0.05 stores 50 again.
    /// </summary>
    public double HeatConductivity_WdmmK { get => HeatConductivity_WdmK / 1000; set => HeatConductivity_WdmK = value * 1000; }
    /// <summary>
    /// Example: 7.85 g/cm³ reads as 0.00785 g/mm³.
    /// </summary>
    public double Density_gdmm3 { get => Density_gdcm3 * 1e-3; set => Density_gdcm3 = value * 1e3; }
    public bool HasThermalConstants => !double.IsNaN(HeatConductivity_WdmK) && !double.IsNaN(Density_gdcm3) && !double.IsNaN(HeatCapacity_JdgK);

    /// <summary>Yield strength if given, else tensile strength, else NaN.</summary>
    public double StressLimit_MPa => YieldStrength_MPa > 0 ? YieldStrength_MPa : TensileStrength_MPa > 0 ? TensileStrength_MPa : double.NaN;

    public StructureMaterial() { }

    public StructureMaterial(XElement src)
    {
        this.SetNameNote(src);
        // The value passed with each name is the initializer's: NaN for strengths, conductivity,
        // capacity and density, but 0 for the elastic constants and the expansion coefficient.
        ElasticModulus_GPa = XmlDoubleUtil.Original(src, nameof(ElasticModulus_GPa), ElasticModulus_GPa);
        PoissonRatio = XmlDoubleUtil.Original(src, nameof(PoissonRatio), PoissonRatio);
        TensileStrength_MPa = XmlDoubleUtil.Original(src, nameof(TensileStrength_MPa), TensileStrength_MPa);
        YieldStrength_MPa = XmlDoubleUtil.Original(src, nameof(YieldStrength_MPa), YieldStrength_MPa);
        ThermalExpansionCoefficient_dMK = XmlDoubleUtil.Original(src, nameof(ThermalExpansionCoefficient_dMK), ThermalExpansionCoefficient_dMK);
        HeatConductivity_WdmK = XmlDoubleUtil.Original(src, nameof(HeatConductivity_WdmK), HeatConductivity_WdmK);
        HeatCapacity_JdgK = XmlDoubleUtil.Original(src, nameof(HeatCapacity_JdgK), HeatCapacity_JdgK);
        Density_gdcm3 = XmlDoubleUtil.Original(src, nameof(Density_gdcm3), Density_gdcm3);
    }

    /// <summary>
    /// NaN constants are written as well, so every element appears whatever has been set.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, this.GetNameNoteXElementList(),
            new XElement(nameof(ElasticModulus_GPa), ElasticModulus_GPa),
            new XElement(nameof(PoissonRatio), PoissonRatio),
            new XElement(nameof(TensileStrength_MPa), TensileStrength_MPa),
            new XElement(nameof(YieldStrength_MPa), YieldStrength_MPa),
            new XElement(nameof(ThermalExpansionCoefficient_dMK), ThermalExpansionCoefficient_dMK),
            new XElement(nameof(HeatConductivity_WdmK), HeatConductivity_WdmK),
            new XElement(nameof(HeatCapacity_JdgK), HeatCapacity_JdgK),
            new XElement(nameof(Density_gdcm3), Density_gdcm3));

    /// <summary>
    /// A shallow copy is enough here because every member is a string or a double.
    /// </summary>
    public object Duplicate(params object[] res) => MemberwiseClone();
}
