using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Physics
{
    /// <summary>
    /// Material of a workpiece: density and yield strengths.
    /// </summary>
    public class WorkpieceMaterial : IMakeXmlSource
    {
        public static string XName => nameof(WorkpieceMaterial);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new WorkpieceMaterial(src));
        }

        public WorkpieceMaterial() { }

        public WorkpieceMaterial(XElement src)
        {
            Density_gdmm3 = Read(src, nameof(Density_gdmm3));
            TensileYieldStrength_MPa = Read(src, nameof(TensileYieldStrength_MPa));
            CompressiveYieldStrength_MPa = Read(src, nameof(CompressiveYieldStrength_MPa));
        }

        private static double Read(XElement src, string name) => src.Element(name) is { } e ? XmlConvert.ToDouble(e.Value) : double.NaN;

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName,
                new XElement(nameof(Density_gdmm3), XmlConvert.ToString(Density_gdmm3)),
                new XElement(nameof(TensileYieldStrength_MPa), XmlConvert.ToString(TensileYieldStrength_MPa)),
                new XElement(nameof(CompressiveYieldStrength_MPa), XmlConvert.ToString(CompressiveYieldStrength_MPa)));

        public double Density_gdmm3 { get; set; } = double.NaN;
        public double TensileYieldStrength_MPa { get; set; } = double.NaN;
        public double CompressiveYieldStrength_MPa { get; set; } = double.NaN;
    }
}
