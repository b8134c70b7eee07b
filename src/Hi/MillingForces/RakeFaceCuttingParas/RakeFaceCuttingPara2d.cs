/*
 * Holds four rake-face coefficients for cutting: shear cutting, shear normal, ploughing cutting
 * and ploughing normal. Alongside them it keeps an anchor rake angle, stored in radians.
 * RakeFaceCuttingPara2d reads and writes these values as XML under one element name. The same four
 * values can also be reached by index 0 to 3, in a fixed order that SetElementByIndex,
 * GetElementByIndex and GenUnitParas share. MillingPhysicsUtil separately derives a shear angle
 * from rake, friction and chip-flow angles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

using Hi.Geom;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.Common;
using Hi.MillingForces.Fittings;


namespace Hi.MillingForces.RakeFaceCuttingParas;

/// <summary>
/// すくい面の二次元的な切削性パラメータ。
/// </summary>
public interface IRakeFaceCuttingPara : IMakeXmlSource, ICuttingPara, IGetCuttingPara, INameNote, IDuplicate {

    public double ShearCuttingCoefficient { get; set; }

    public double ShearNormalCoefficient { get; set; }

    public double PloughingCuttingCoefficient { get; set; }

    public double PloughingNormalCoefficient { get; set; }

    /// <summary>
    /// The default implementation derives degrees from AnchorRakeAngle_rad, so an implementer only
    /// has to store the radian value.
    /// </summary>
    public double AnchorRakeAngle_deg {
        get { return MathUtil.ToDeg(this.AnchorRakeAngle_rad); }
        set { this.AnchorRakeAngle_rad = MathUtil.ToRad(value); }
    }

    public double AnchorRakeAngle_rad { get; set; }

}

public static class MillingPhysicsUtil {

    /// <summary>
    /// すくい角・摩擦角・切屑流出角からせん断角を求める。
    /// </summary>
    /// <param name="radialRakeAngle_rad">半径方向のすくい角</param>
    /// <param name="axialRakeAngle_rad">軸方向のすくい角</param>
    /// <param name="frictionAngle_rad">摩擦角</param>
    /// <param name="chipFlowAngle_rad">切屑流出角</param>
    /// <returns>[0, π) に収めたせん断角</returns>
    public static double GetShearAngle_rad(double radialRakeAngle_rad, double axialRakeAngle_rad, double frictionAngle_rad, double chipFlowAngle_rad) {
        // Projects the radial rake through the axial rake; with an axial rake of 0, cos is 1 and a
        // equals the radial rake.
        var a = Math.Atan(Math.Tan(radialRakeAngle_rad) * Math.Cos(axialRakeAngle_rad));
        var y = Math.Atan(Math.Tan(frictionAngle_rad) * Math.Cos(chipFlowAngle_rad));
        // A denominator of exactly zero gives an infinite quotient, and Atan of that is ±π/2. With
        // an axial rake of 0 and a nonzero chip-flow angle, x is 0.
        var x = Math.Atan(Math.Cos(a) * Math.Tan(axialRakeAngle_rad) / (Math.Tan(chipFlowAngle_rad) - Math.Sin(a) * Math.Tan(axialRakeAngle_rad)));
        return MathUtil.Cycle(x - y, 0.0, Math.PI);
    }

}

/// <summary>
/// 工具すくい面上での二次元切削性係数。
/// <see cref="IRakeFaceCuttingPara.AnchorRakeAngle_rad"/> を基準すくい角として保持する。
/// </summary>
public partial class RakeFaceCuttingPara2d : IRakeFaceCuttingPara {

    /// <summary>
    /// Matches ElementNum and the four cases handled by the index accessors.
    /// </summary>
    public const int element_num = 4;

    /// <summary>
    /// Registers under XName a generator that builds an instance from the element and its base
    /// directory (a2). The generator then passes the result through
    /// CuttingParaPhysicsModel.ReportOnRead along with a2, a3 and a4.
    /// </summary>
    public static void Reg(XFactory factory = null) {
        if (factory is null) {
            factory = XFactory.Default;
        }
        factory.Generators.TryAdd(XName, (XElement a, string a2, string a3, IProgress<IMessage> a4, object[] a5) => CuttingParaPhysicsModel.ReportOnRead(new RakeFaceCuttingPara2d(a, a2), a2, a3, a4));
    }

    public string Name { get; set; }

    public string Note { get; set; }

    /// <summary>
    /// NaN means no anchor has been set. The XML constructor leaves it NaN when the element is
    /// missing, and GenUnitParas and CloneTemplate copy it as it is.
    /// </summary>
    public double AnchorRakeAngle_rad { get; set; } = double.NaN;

    public double AnchorRakeAngle_deg {
        get { return MathUtil.ToDeg(this.AnchorRakeAngle_rad); }
        set { this.AnchorRakeAngle_rad = MathUtil.ToRad(value); }
    }

    public int? PhysicsModelVersion { get; set; }

    public double ShearCuttingCoefficient { get; set; }

    public double ShearNormalCoefficient { get; set; }

    public double PloughingCuttingCoefficient { get; set; }

    public double PloughingNormalCoefficient { get; set; }

    /// <summary>
    /// Packs the cutting coefficient into x and the normal coefficient into y; the setter writes
    /// both back in one tuple assignment.
    /// </summary>
    public vec2d_t ShearCoefficients { get => new vec2d_t(this.ShearCuttingCoefficient, this.ShearNormalCoefficient); set => (ShearCuttingCoefficient, ShearNormalCoefficient) = (value.x, value.y); }

    public vec2d_t PloughingCoefficients { get => new vec2d_t(this.PloughingCuttingCoefficient, this.PloughingNormalCoefficient); set => (PloughingCuttingCoefficient, PloughingNormalCoefficient) = (value.x, value.y); }

    public RakeFaceCuttingPara2d() { }

    /// <summary>
    /// Copies every stored value except XmlSourceFile, so a copy made through Duplicate has no
    /// source file recorded.
    /// </summary>
    public RakeFaceCuttingPara2d(RakeFaceCuttingPara2d src) {
        this.Name = src.Name;
        this.Note = src.Note;

        this.ShearCuttingCoefficient = src.ShearCuttingCoefficient;
        this.ShearNormalCoefficient = src.ShearNormalCoefficient;
        this.PloughingCuttingCoefficient = src.PloughingCuttingCoefficient;
        this.PloughingNormalCoefficient = src.PloughingNormalCoefficient;

        this.AnchorRakeAngle_rad = src.AnchorRakeAngle_rad;
        this.PhysicsModelVersion = src.PhysicsModelVersion;
    }

    public static string XName { get => "すくい面切削ベース"; }


    public string XmlSourceFile { get; set; }

    public RakeFaceCuttingPara2d(XElement src, string baseDirectory) {
        src = src.LoadFromFileRef(baseDirectory, out var file);
        this.XmlSourceFile = file;

        if (src.Element(Name_XName) is { } name) {
            this.Name = name.Value;
        }
        if (src.Element(Note_XName) is { } note) {
            this.Note = note.Value;
        }
        if (src.Element(Ksc_XName) is { } ksc) {
            this.ShearCuttingCoefficient = XmlConvert.ToDouble(ksc.Value);
        }
        if (src.Element(Ksn_XName) is { } ksn) {
            this.ShearNormalCoefficient = XmlConvert.ToDouble(ksn.Value);
        }
        if (src.Element(Kpc_XName) is { } kpc) {
            this.PloughingCuttingCoefficient = XmlConvert.ToDouble(kpc.Value);
        }
        if (src.Element(Kpn_XName) is { } kpn) {
            this.PloughingNormalCoefficient = XmlConvert.ToDouble(kpn.Value);
        }
        if (src.Element(AnchorRakeAngle_deg_XName) is { } anchorRakeAngle) {
            // The file stores the anchor in degrees, and the setter converts it to radians.
            this.AnchorRakeAngle_deg = XmlConvert.ToDouble(anchorRakeAngle.Value);
        }
        // The version is read whether or not any other element was present.
        this.PhysicsModelVersion = CuttingParaPhysicsModel.ReadVersion(src);
    }

    /// <summary>
    /// Writes the same element names the XML constructor reads, with the anchor in degrees, so a
    /// written element reads back into equal values.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
        return new XElement(XName,

                    XmlUtil.GetNameNoteXElementList(this),

                    new XElement(Ksc_XName, this.ShearCuttingCoefficient),
                    new XElement(Ksn_XName, this.ShearNormalCoefficient),
                    new XElement(Kpc_XName, this.PloughingCuttingCoefficient),
                    new XElement(Kpn_XName, this.PloughingNormalCoefficient),
                    new XElement(AnchorRakeAngle_deg_XName, this.AnchorRakeAngle_deg),
                    CuttingParaPhysicsModel.MakeVersionXElement(this.PhysicsModelVersion));
    }

    /// <summary>
    /// The template is the bare element name with no children, so reading it back yields only
    /// defaults.
    /// </summary>
    public XElement ToTemplateXElement() {
        return new XElement(XName);
    }

    public int FluteFormNum => 1;

    public int ElementNum => 4;

    /// <summary>
    /// Index order is 0 shear cutting, 1 shear normal, 2 ploughing cutting and 3 ploughing normal.
    /// Any other index throws IndexOutOfRangeException, and the getter uses the same order.
    /// </summary>
    public void SetElementByIndex(int elementIndex, double v) {
        switch (elementIndex) {
            case 0:
            this.ShearCuttingCoefficient = v;
            return;
            case 1:
            this.ShearNormalCoefficient = v;
            return;
            case 2:
            this.PloughingCuttingCoefficient = v;
            return;
            case 3:
            this.PloughingNormalCoefficient = v;
            return;
            default:
            throw new IndexOutOfRangeException($"{XName}要素に不正なインデックスによる設定。:{elementIndex}");
        }
    }

    public double GetElementByIndex(int index) {
        switch (index) {
            case 0:
            return this.ShearCuttingCoefficient;
            case 1:
            return this.ShearNormalCoefficient;
            case 2:
            return this.PloughingCuttingCoefficient;
            case 3:
            return this.PloughingNormalCoefficient;
            default:
            throw new IndexOutOfRangeException($"{XName}要素に不正なインデックスによる取得。:{index}");
        }
    }

    /// <summary>
    /// Returns four instances, each with one coefficient set to 1 and the rest 0, all sharing this
    /// anchor. For example, item 2 has PloughingCuttingCoefficient = 1. Name and Note stay null.
    /// </summary>
    public List<ICuttingPara> GenUnitParas() {
        return Enumerable.Range(0, 4).Select<int, ICuttingPara>(d => {
            var i = new RakeFaceCuttingPara2d() { AnchorRakeAngle_rad = this.AnchorRakeAngle_rad };
            i.SetElementByIndex(d, 1);
            return i;
        }).ToList();
    }

    /// <summary>
    /// Only the anchor carries over; all four coefficients start at 0.
    /// </summary>
    public ICuttingPara CloneTemplate() {
        return new RakeFaceCuttingPara2d() { AnchorRakeAngle_rad = this.AnchorRakeAngle_rad };
    }

    /// <summary>
    /// Returns this instance itself, so changes made through the result affect this object.
    /// </summary>
    public ICuttingPara GetCuttingPara() {
        return this;
    }

    /// <summary>
    /// The res arguments are ignored; the copy comes from the copy constructor.
    /// </summary>
    public object Duplicate(params object[] res) {
        return new RakeFaceCuttingPara2d(this);
    }
}
