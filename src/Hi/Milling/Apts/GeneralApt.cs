using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Milling.Cutters;

namespace Hi.Milling.Apts;

/// <summary>
/// The seven APT cutter parameters. In the (r, z) half plane the bottom line leaves the axis at the tip with angle
/// <see cref="Alpha_rad"/> above the horizontal, the corner arc of radius <see cref="Rc_mm"/> is centred at
/// (<see cref="Rr_mm"/>, <see cref="Rz_mm"/>), and the side line leans outward by <see cref="Beta_rad"/> up to <see cref="FluteHeight_mm"/>.
/// <see cref="Diameter_mm"/> is measured where the bottom and side lines meet.
/// </summary>
public class GeneralApt : IGetGeneralApt, IGetZrContour, IGetZrList, IMakeXmlSource, IDuplicate
{
    public static string XName => nameof(GeneralApt);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new GeneralApt(src));
    }

    public double Diameter_mm { get; set; }
    /// <summary>Corner radius.</summary>
    public double Rc_mm { get; set; }
    /// <summary>Radial distance of the corner centre from the axis.</summary>
    public double Rr_mm { get; set; }
    /// <summary>Height of the corner centre above the tip.</summary>
    public double Rz_mm { get; set; }
    public double Alpha_rad { get; set; }
    public double Beta_rad { get; set; }
    public double FluteHeight_mm { get; set; }
    public double Alpha_deg { get => MathUtil.ToDeg(Alpha_rad); set => Alpha_rad = MathUtil.ToRad(value); }
    public double Beta_deg { get => MathUtil.ToDeg(Beta_rad); set => Beta_rad = MathUtil.ToRad(value); }

    public GeneralApt(double diameter_mm, double rc_mm, double rr_mm, double rz_mm, double alpha_rad, double beta_rad, double fluteHeight_mm)
    {
        Diameter_mm = diameter_mm; Rc_mm = rc_mm; Rr_mm = rr_mm; Rz_mm = rz_mm;
        Alpha_rad = alpha_rad; Beta_rad = beta_rad; FluteHeight_mm = fluteHeight_mm;
    }

    public GeneralApt(XElement src) : this(
        XmlDoubleUtil.Original(src, nameof(Diameter_mm), 0), XmlDoubleUtil.Original(src, nameof(Rc_mm), 0),
        XmlDoubleUtil.Original(src, nameof(Rr_mm), 0), XmlDoubleUtil.Original(src, nameof(Rz_mm), 0),
        XmlDoubleUtil.Original(src, nameof(Alpha_rad), 0), XmlDoubleUtil.Original(src, nameof(Beta_rad), 0),
        XmlDoubleUtil.Original(src, nameof(FluteHeight_mm), 0)) { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(Diameter_mm), Diameter_mm), new XElement(nameof(Rc_mm), Rc_mm),
            new XElement(nameof(Rr_mm), Rr_mm), new XElement(nameof(Rz_mm), Rz_mm),
            new XElement(nameof(Alpha_rad), Alpha_rad), new XElement(nameof(Beta_rad), Beta_rad),
            new XElement(nameof(FluteHeight_mm), FluteHeight_mm));

    public object Duplicate(params object[] res) => MemberwiseClone();

    public GeneralApt GetGeneralApt() => this;

    /// <summary>The corner-centre height that makes the bottom line from the tip tangent to the corner arc.</summary>
    public static double SelfAgreeingRz_mm(double rr_mm, double rc_mm, double alpha_rad)
        => (rc_mm + rr_mm * Math.Sin(alpha_rad)) / Math.Cos(alpha_rad);

    /// <summary>The diameter where the bottom line from the tip meets the side line, both tangent to the corner arc.</summary>
    public static double SelfAgreeingDiameter_mm(double rr_mm, double rc_mm, double alpha_rad, double beta_rad)
    {
        double rz = SelfAgreeingRz_mm(rr_mm, rc_mm, alpha_rad);
        double sr = rr_mm + rc_mm * Math.Cos(beta_rad), sz = rz - rc_mm * Math.Sin(beta_rad);
        return 2 * (sr - sz * Math.Tan(beta_rad)) / (1 - Math.Tan(alpha_rad) * Math.Tan(beta_rad));
    }

    /// <summary>
    /// Whether the parameters describe no realisable cutter: a value not finite or out of range, the corner centre
    /// height or the diameter disagreeing with the other parameters, or the corner reaching above the flute height.
    /// </summary>
    public bool RefusesGeometry
    {
        get
        {
            const double tol = 1e-3;
            double[] all = [Diameter_mm, Rc_mm, Rr_mm, Rz_mm, Alpha_rad, Beta_rad, FluteHeight_mm];
            if (!all.All(double.IsFinite) || Rc_mm < 0 || Rr_mm < 0 || FluteHeight_mm <= 0
                || Math.Abs(Alpha_rad) >= Math.PI / 2 || Math.Abs(Beta_rad) >= Math.PI / 2)
                return true;
            return Math.Abs(Rz_mm - SelfAgreeingRz_mm(Rr_mm, Rc_mm, Alpha_rad)) > tol
                || Math.Abs(Diameter_mm - SelfAgreeingDiameter_mm(Rr_mm, Rc_mm, Alpha_rad, Beta_rad)) > tol
                || Rz_mm - Rc_mm * Math.Sin(Beta_rad) > FluteHeight_mm + tol;
        }
    }

    public List<PairZr> GetZrList() => GetZrContour(MillingCutter.DefaultAngleResolution_rad);

    /// <summary>Profile from the tip on the axis over the corner arc and up the side line to the flute height.</summary>
    public List<PairZr> GetZrContour(double angleResolution_rad)
    {
        double a0 = Alpha_rad - Math.PI / 2, a1 = -Beta_rad;
        double br = Rr_mm + Rc_mm * Math.Sin(Alpha_rad), bz = Rz_mm - Rc_mm * Math.Cos(Alpha_rad);
        var list = new List<PairZr> { new(bz - br * Math.Tan(Alpha_rad), 0) };
        int n = Rc_mm > 0 ? Math.Max(1, (int)Math.Ceiling((a1 - a0) / angleResolution_rad)) : 0;
        for (int i = 0; i <= n; i++)
        {
            double a = n == 0 ? a1 : MathUtil.Interpolate(a0, a1, (double)i / n);
            Add(list, new(Rz_mm + Rc_mm * Math.Sin(a), Rr_mm + Rc_mm * Math.Cos(a)));
        }
        var s = list[^1];
        Add(list, new(FluteHeight_mm, s.R + (FluteHeight_mm - s.Z) * Math.Tan(Beta_rad)));
        return MillingCutter.GetZrListUpToHeight(list, FluteHeight_mm);
    }

    static void Add(List<PairZr> list, PairZr p)
    {
        if (Math.Abs(p.Z - list[^1].Z) > 1e-12 || Math.Abs(p.R - list[^1].R) > 1e-12) list.Add(p);
    }
}
