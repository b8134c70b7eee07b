using System.Xml.Linq;
using DrameLio;
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>Heat-transfer condition of the coolant: its temperature and convection coefficients.</summary>
public class CoolantHeatCondition : IMakeXmlSource
{
    /// <summary>The name the set-up writes a coolant file reference under, so that it reads it back.</summary>
    public static string XName => App.Localization.StringTable.CachedText87();

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new CoolantHeatCondition(src));
    }

    /// <summary>Coolant temperature (°C).</summary>
    public double CoolantTemperature_C { get; set; } = 20;

    /// <summary>Coolant temperature (K).</summary>
    public double CoolantTemperature_K { get => TemperatureUtil.CtoK(CoolantTemperature_C); set => CoolantTemperature_C = TemperatureUtil.KtoC(value); }

    /// <summary>Convection coefficient of flood coolant (W/m²K).</summary>
    public double CoolantConvectionCoefficient_Wdm2K { get; set; } = 10000;

    /// <summary>Ratio of the mist convection coefficient to the flood one.</summary>
    public double MistFloodConvectionRatio { get; set; } = 0.1;

    /// <summary>Convection coefficient with the coolant off, in still air (W/m²K).</summary>
    public double OffConvectionCoefficient_Wdm2K { get; set; } = 15;

    /// <summary>
    /// Convection coefficient (W/mm²K) under <paramref name="mode"/>: flood when on, the mist share of it for the
    /// second coolant code (M07-like), the still-air value when off.
    /// </summary>
    public double GetEffectiveConvectionCoefficient_Wdmm2K(CoolantMode mode) => 1e-6 * mode switch
    {
        CoolantMode.On => CoolantConvectionCoefficient_Wdm2K,
        CoolantMode.Mode2 => CoolantConvectionCoefficient_Wdm2K * MistFloodConvectionRatio,
        _ => OffConvectionCoefficient_Wdm2K,
    };

    public CoolantHeatCondition() { }

    public CoolantHeatCondition(XElement src)
    {
        CoolantTemperature_C = XmlDoubleUtil.Original(src, nameof(CoolantTemperature_C), CoolantTemperature_C);
        CoolantConvectionCoefficient_Wdm2K = XmlDoubleUtil.Original(src, nameof(CoolantConvectionCoefficient_Wdm2K), CoolantConvectionCoefficient_Wdm2K);
        MistFloodConvectionRatio = XmlDoubleUtil.Original(src, nameof(MistFloodConvectionRatio), MistFloodConvectionRatio);
        OffConvectionCoefficient_Wdm2K = XmlDoubleUtil.Original(src, nameof(OffConvectionCoefficient_Wdm2K), OffConvectionCoefficient_Wdm2K);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(CoolantTemperature_C), CoolantTemperature_C),
            new XElement(nameof(CoolantConvectionCoefficient_Wdm2K), CoolantConvectionCoefficient_Wdm2K),
            new XElement(nameof(MistFloodConvectionRatio), MistFloodConvectionRatio),
            new XElement(nameof(OffConvectionCoefficient_Wdm2K), OffConvectionCoefficient_Wdm2K));
}
