/*
 * Holds the constants of a work material, preset to carbon-steel values, and moves them to and
 * from XML. Every numeric property is listed once in Fields as a name, getter and setter. The
 * XElement constructor and MakeXmlSource both walk that list, so element names and their order
 * match. A property added to Fields is then read and written with no other change. Name and Note
 * go through the separate name-note helpers.
 */
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>Work material constants: elastic, strength, thermal and density. The defaults are those of a carbon steel (C45).</summary>
public class WorkpieceMaterial : IStructureMaterial
{
    public static string XName => nameof(WorkpieceMaterial);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new WorkpieceMaterial(src));
    }

    public string Name { get; set; }
    public string Note { get; set; }
    public double ElasticModulus_GPa { get; set; } = 205;
    public double PoissonRatio { get; set; } = 0.29;
    public double CompressiveYieldStrength_MPa { get; set; } = 530;
    public double TensileYieldStrength_MPa { get; set; } = 530;
    /// <summary>Elongation at break (ratio).</summary>
    public double ElogationRaioAtBreak { get; set; } = 0.16;
    public double HeatCapacity_JdgK { get; set; } = 0.486;
    public double HeatConductivity_WdmK { get; set; } = 49.8;
    public double Density_gdcm3 { get; set; } = 7.85;
    public double FusionLatentHeat_Jdg { get; set; } = 272;
    /// <summary>
    /// 1460 °C is stored as 1460 + 273.15 = 1733.15 K.
    /// </summary>
    public double MeltingTemperature_K { get; set; } = TemperatureUtil.CtoK(1460);

    /// <summary>
    /// Example: the preset 49.8 W/(m·K) reads as 0.0498 W/(mm·K).
    /// </summary>
    public double HeatConductivity_WdmmK { get => HeatConductivity_WdmK / 1000; set => HeatConductivity_WdmK = value * 1000; }
    public double Density_gdmm3 { get => Density_gdcm3 * 1e-3; set => Density_gdcm3 = value * 1e3; }
    /// <summary>
    /// With the preset values this is true; it turns false only once conductivity, density or
    /// capacity becomes NaN.
    /// </summary>
    public bool HasThermalConstants => !double.IsNaN(HeatConductivity_WdmK) && !double.IsNaN(Density_gdcm3) && !double.IsNaN(HeatCapacity_JdgK);

    public WorkpieceMaterial() { }

    public WorkpieceMaterial(XElement src)
    {
        this.SetNameNote(src);
        // Each setter receives the result for its element name, with the present (preset) value
        // passed in alongside.
        foreach (var (name, get, set) in Fields(this))
            set(XmlDoubleUtil.Original(src, name, get()));
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, this.GetNameNoteXElementList(), Fields(this).Select(f => new XElement(f.name, f.get())));

    /// <summary>
    /// A shallow copy is enough here because all members are strings or doubles.
    /// </summary>
    public object Duplicate(params object[] res) => MemberwiseClone();

    /// <summary>
    /// The getter and setter closures capture m, so the list is bound to one instance and is built
    /// anew on each call.
    /// </summary>
    static IEnumerable<(string name, Func<double> get, Action<double> set)> Fields(WorkpieceMaterial m) =>
    [
        (nameof(ElasticModulus_GPa), () => m.ElasticModulus_GPa, v => m.ElasticModulus_GPa = v),
        (nameof(PoissonRatio), () => m.PoissonRatio, v => m.PoissonRatio = v),
        (nameof(CompressiveYieldStrength_MPa), () => m.CompressiveYieldStrength_MPa, v => m.CompressiveYieldStrength_MPa = v),
        (nameof(TensileYieldStrength_MPa), () => m.TensileYieldStrength_MPa, v => m.TensileYieldStrength_MPa = v),
        (nameof(ElogationRaioAtBreak), () => m.ElogationRaioAtBreak, v => m.ElogationRaioAtBreak = v),
        (nameof(HeatCapacity_JdgK), () => m.HeatCapacity_JdgK, v => m.HeatCapacity_JdgK = v),
        (nameof(HeatConductivity_WdmK), () => m.HeatConductivity_WdmK, v => m.HeatConductivity_WdmK = v),
        (nameof(Density_gdcm3), () => m.Density_gdcm3, v => m.Density_gdcm3 = v),
        (nameof(FusionLatentHeat_Jdg), () => m.FusionLatentHeat_Jdg, v => m.FusionLatentHeat_Jdg = v),
        (nameof(MeltingTemperature_K), () => m.MeltingTemperature_K, v => m.MeltingTemperature_K = v),
    ];
}
