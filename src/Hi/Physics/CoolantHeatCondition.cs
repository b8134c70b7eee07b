using System.Xml;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;

namespace Hi.Physics
{
    /// <summary>
    /// Heat exchange with the coolant: coolant temperature and convection coefficient.
    /// </summary>
    public class CoolantHeatCondition : IMakeXmlSource
    {
        public static string XName => StringTable.CachedText87();

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new CoolantHeatCondition(src));
        }

        public CoolantHeatCondition() { }

        public CoolantHeatCondition(XElement src)
        {
            if (src.Element(nameof(CoolantTemperature_C)) is { } t)
                CoolantTemperature_C = XmlConvert.ToDouble(t.Value);
            if (src.Element(nameof(CoolantConvectionCoefficient_Wdm2K)) is { } h)
                CoolantConvectionCoefficient_Wdm2K = XmlConvert.ToDouble(h.Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName,
                new XElement(nameof(CoolantTemperature_C), XmlConvert.ToString(CoolantTemperature_C)),
                new XElement(nameof(CoolantConvectionCoefficient_Wdm2K), XmlConvert.ToString(CoolantConvectionCoefficient_Wdm2K)));

        public double CoolantTemperature_K { get; set; } = TemperatureUtil.CtoK(25);

        public double CoolantTemperature_C
        {
            get => TemperatureUtil.KtoC(CoolantTemperature_K);
            set => CoolantTemperature_K = TemperatureUtil.CtoK(value);
        }

        /// <summary>Convection coefficient between coolant and surfaces, W/(m²·K); 0 means no coolant convection.</summary>
        public double CoolantConvectionCoefficient_Wdm2K { get; set; }
    }
}
