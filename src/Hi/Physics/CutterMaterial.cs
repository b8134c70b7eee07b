/*
 * Holds the physical constants of a cutting-tool material and converts them to and from an XML
 * element, with copying and two preset materials. Reg must run before a factory can build a
 * CutterMaterial from an element named XName; the XElement constructor then fills each property it
 * finds and otherwise keeps the property initializer, except that missing heat conductivity, heat
 * capacity or density become NaN. MakeXElement writes the same element names back, and it leaves
 * out the NaN thermal values and any nonpositive fracture strength or Weibull modulus. The
 * unit-converting properties (W/mm-K, g/m³, g/mm³) all read and write a single stored value. WC
 * and WC_Co6_800nm build a new instance on every access, so a caller may change the result without
 * affecting later calls.
 */
using Hi.Geom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using App.Localization;
using App.Motion;

namespace Hi.Physics
{
    /// <summary>
    /// 刀具材质
    /// </summary>
    public class CutterMaterial : ISurfaceMaterial, IMakeXmlSource, IDuplicate, INameNote, IStructureMaterial, IToXElement
    {
        /// <summary>
        /// 注册
        /// </summary>
        /// <param name="factory">负责导出转换的工厂</param>
        public static void Reg(XFactory factory = null)
        {
            // A null argument falls back to XFactory.Default, so Reg() with no argument registers
            // with the shared default factory.
            if (factory == null)
                factory = XFactory.Default;

            // The generator uses only the element argument d; base directory, relative file,
            // progress and flags take no part in reading a cutter material.
            factory.Generators.TryAdd(XName,
                (d, baseDirectory, relFile, dProgress, vFlgs) => new CutterMaterial(d));
        }

        /// <summary>
        /// 标签名
        /// </summary>
        public static string XName { get => StringTable.XElementId_CutterMaterial(); }

        /// <summary>
        /// 由 XML 元素构建刀具材质。
        /// </summary>
        public CutterMaterial(XElement src)
        {
            // Name and note are read first, before any physical value, from the same element that
            // MakeXElement fills with GetNameNoteXElementList.
            XmlUtil.SetNameNote(this, src);

            if (src.Element(StringTable.XElementId_ElasticModulus()) != null)
                ElasticModulus_GPa = System.Xml.XmlConvert.ToDouble(src.Element(StringTable.XElementId_ElasticModulus()).Value);
            if (src.Element(StringTable.XElementId_PoissonRatio()) != null)
                PoissonRatio = System.Xml.XmlConvert.ToDouble(src.Element(StringTable.XElementId_PoissonRatio()).Value);
            // The current property value is passed to the helper, so TensileStrength_MPa starts at
            // 0 here, while the yield, fracture and Weibull properties pass their NaN
            // initializers.
            TensileStrength_MPa = XmlDoubleUtil.Original(src, StringTable.XElementId_TensileStrength(), TensileStrength_MPa);
            // The out flag from the yield-strength read becomes NotDuctile, and MakeXElement hands
            // that same flag back to XmlDoubleUtil.Optional when it writes.
            YieldStrength_MPa = XmlDoubleUtil.Original(src, StringTable.XElementId_YieldStrength(), YieldStrength_MPa, out bool notyielding);
            NotDuctile = notyielding;
            FractureStrength_MPa = XmlDoubleUtil.Original(src, StringTable.XElementId_FractureStrength(), FractureStrength_MPa);
            WeibullModulus = XmlDoubleUtil.Original(src, StringTable.XElementId_WeibullModulus(), WeibullModulus);
            // When this element is missing, the 6.7 initializer remains.
            if (src.Element(StringTable.XElementId_ThermalExpansionCoefficient()) != null)
                ThermalExpansionCoefficient_dMK = System.Xml.XmlConvert.ToDouble(src.Element(StringTable.XElementId_ThermalExpansionCoefficient()).Value);
            // Heat conductivity can arrive under either of two element names. This one is only
            // read; MakeXElement writes the value under CachedText93, so one round trip moves it
            // to that name.
            var srcHeatConductivity1 = src.Element(StringTable.XElementId_HeatConductivity1());
            if(srcHeatConductivity1!=null)
            {
                var srcText = srcHeatConductivity1.Value;
                // The lambda's return value is not used here. What matters is that it assigns
                // HeatConductivity_WdmK while it runs.
                if(srcText!=null)
                    InvokeUtil.SelfInvoke(srcText, (d) => { return HeatConductivity_WdmK = XmlConvert.ToDouble(d); });
            }
            // This read comes after HeatConductivity1, so when both elements are present and
            // parsed, the value from CachedText93 is the one that stays.
            var srcHeatConductivity = src.Element(StringTable.CachedText93());
            if (srcHeatConductivity != null)
            {
                var srcText = srcHeatConductivity.Value;
                if (srcText != null)
                    InvokeUtil.SelfInvoke(srcText, (d) => { return HeatConductivity_WdmK = XmlConvert.ToDouble(d); });
            }
            // Without this branch, a missing conductivity would stay at the double default of 0.
            // HasThermalConstants would then count it as present, because that check only tests
            // for NaN.
            if(src.Element(StringTable.XElementId_HeatConductivity1()) == null && src.Element(StringTable.CachedText93()) == null)
            {
                 HeatConductivity_WdmK = double.NaN;
            }

            // A missing heat capacity becomes NaN rather than 0. This matches the NaN test that
            // MakeXElement uses to leave the element out.
            if (src.Element(StringTable.CachedText95()) != null)
                HeatCapacity_JdgK = System.Xml.XmlConvert.ToDouble(src.Element(StringTable.CachedText95()).Value);
            else
                HeatCapacity_JdgK = double.NaN;

            // A missing density becomes NaN and replaces the 15.63 initializer, so a material read
            // without density reports HasThermalConstants as false.
            if (src.Element(StringTable.CachedText94()) != null)
                Density_gdcm3 = System.Xml.XmlConvert.ToDouble(src.Element(StringTable.CachedText94()).Value);
            else
                Density_gdcm3 = double.NaN;

            // Melting temperature keeps its initializer of TemperatureUtil.CtoK(2870) when the
            // element is absent.
            if (src.Element(StringTable.XElementId_MeltingTemperature()) != null)
                MeltingTemperature_K = System.Xml.XmlConvert.ToDouble(src.Element(StringTable.XElementId_MeltingTemperature()).Value);
            if (src.Element(StringTable.XElementId_FusionLatentHeat()) != null)
                FusionLatentHeat_Jdg = System.Xml.XmlConvert.ToDouble(src.Element(StringTable.XElementId_FusionLatentHeat()).Value);
            if (src.Element(StringTable.XElementId_FrictionCoefficient()) != null)
                FrictionCoefficient = System.Xml.XmlConvert.ToDouble(src.Element(StringTable.XElementId_FrictionCoefficient()).Value);
            // The pattern match both tests for the element and binds it. When the element is
            // missing, TemperatureVsHardnessCurve stays null, which HasWearCurves treats as no
            // curve.
            if (src.Element(StringTable.CachedText105()) is XElement refTempVsHardness)
                TemperatureVsHardnessCurve =
                    MillingTemperatureUtil.GetTemperatureVsHardnessCurveByXElements
                    (refTempVsHardness.Elements());
            // Every child element counts as one point, whatever its name: X comes from its
            // Temperature attribute and Y from its text. A child without that attribute throws a
            // NullReferenceException, and an empty wrapper element gives an empty list rather than
            // null.
            if (src.Element(StringTable.CachedText106()) is XElement refTempVsWearCoefficient)
                TemperatureVsWearCoefficientCurve = refTempVsWearCoefficient.Elements().Select(d => new vec2d_t(XmlConvert.ToDouble(d.Attribute(StringTable.XAttributeId_Temperature()).Value), XmlConvert.ToDouble(d.Value))).ToList();
        }

        #region 转换成标准的XML
        /// <summary>
        /// 转化为 XML 元素
        /// </summary>
        /// <param name="baseDirectory">基于此目录导出绝对或相对路径</param>
        /// <param name="relFile">如果是相对添加模式，则为主枢纽文档的相对路径</param>
        /// <param name="exhibitionOnly">仅展示？</param>
        /// <returns>XML 元素</returns>
        public virtual XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // baseDirectory, relFile and exhibitionOnly are ignored, so this returns the same
            // element as ToXElement.
            return this.MakeXElement();
        }

        /// <summary>
        /// 转化为 XML 元素
        /// </summary>
        /// <returns>XML 元素</returns>
        private XElement MakeXElement()
        {
            var tNoteN = XmlUtil.GetNameNoteXElementList(this);
            // This stays null when the hardness curve is null. The XElement constructor skips null
            // content, so no wrapper element is written.
            XElement t_klsVec2double = null;
            if (TemperatureVsHardnessCurve != null)
                t_klsVec2double = new XElement(StringTable.CachedText105(), MillingTemperatureUtil.ToXElements(TemperatureVsHardnessCurve));
            XElement t_klsVec2double1 = null;
            // Each wear point becomes a Vec2d element with X in a Temperature attribute and Y as
            // its text, which is the shape the constructor reads back. An empty list still writes
            // an empty wrapper element.
            if (TemperatureVsWearCoefficientCurve != null)
                t_klsVec2double1 = new XElement(StringTable.CachedText106(), TemperatureVsWearCoefficientCurve.Select(d=> new XElement(StringTable.XElementId_Vec2d(),new XAttribute(StringTable.XAttributeId_Temperature(), d.X),d.Y)));

            // Each child that evaluates to null is dropped. NaN fails the > 0 test, so NaN, 0 and
            // negative fracture strength or Weibull modulus are all left out, while elastic
            // modulus, Poisson ratio, tensile strength, thermal expansion, melting temperature,
            // latent heat and friction are always written.
            return new XElement(XName,
                tNoteN,
                new XElement(StringTable.XElementId_ElasticModulus(), ElasticModulus_GPa),
                new XElement(StringTable.XElementId_PoissonRatio(), PoissonRatio),
                new XElement(StringTable.XElementId_TensileStrength(), TensileStrength_MPa),
                XmlDoubleUtil.Optional(StringTable.XElementId_YieldStrength(), YieldStrength_MPa, NotDuctile),
                FractureStrength_MPa > 0 ? new XElement(StringTable.XElementId_FractureStrength(), FractureStrength_MPa) : null,
                WeibullModulus > 0 ? new XElement(StringTable.XElementId_WeibullModulus(), WeibullModulus) : null,
                new XElement(StringTable.XElementId_ThermalExpansionCoefficient(), ThermalExpansionCoefficient_dMK),
                double.IsNaN(HeatConductivity_WdmK) ? null : new XElement(StringTable.CachedText93(), HeatConductivity_WdmK),//导热系数
                double.IsNaN(HeatCapacity_JdgK) ? null : new XElement(StringTable.CachedText95(), HeatCapacity_JdgK),//常压比热容
                double.IsNaN(Density_gdcm3) ? null:new XElement(StringTable.CachedText94(), Density_gdcm3),//密度
                new XElement(StringTable.XElementId_MeltingTemperature(), MeltingTemperature_K),
                new XElement(StringTable.XElementId_FusionLatentHeat(), FusionLatentHeat_Jdg),
                new XElement(StringTable.XElementId_FrictionCoefficient(), FrictionCoefficient),
                t_klsVec2double,t_klsVec2double1);
        }

        /// <summary>
        /// 转化为 XML 元素
        /// </summary>
        /// <returns>XML 元素</returns>
        public virtual XElement ToXElement()
        {
            // This shares MakeXElement with MakeXmlSource, so both serialization paths give
            // identical output.
            return this.MakeXElement();
        }
        #endregion

        /// <summary>
        /// 复制
        /// </summary>
        /// <param name="src">源材质</param>
        public CutterMaterial(CutterMaterial src)
        {
            // Every scalar is copied field by field. Any property added to the class has to be
            // added here as well, or Duplicate will lose it.
            this.Name = src.Name;
            this.Note = src.Note;
            this.ElasticModulus_GPa = src.ElasticModulus_GPa;
            this.PoissonRatio = src.PoissonRatio;
            this.TensileStrength_MPa = src.TensileStrength_MPa;
            this.YieldStrength_MPa = src.YieldStrength_MPa;
            this.NotDuctile = src.NotDuctile;
            this.FractureStrength_MPa = src.FractureStrength_MPa;
            this.WeibullModulus = src.WeibullModulus;
            this.ThermalExpansionCoefficient_dMK = src.ThermalExpansionCoefficient_dMK;
            this.HeatConductivity_WdmK = src.HeatConductivity_WdmK;
            this.HeatCapacity_JdgK = src.HeatCapacity_JdgK;
            this.Density_gdcm3 = src.Density_gdcm3;
            this.MeltingTemperature_K = src.MeltingTemperature_K;
            this.FusionLatentHeat_Jdg = src.FusionLatentHeat_Jdg;
            this.FrictionCoefficient = src.FrictionCoefficient;
            // A null curve stays null through ?. . Otherwise a new list is built in which each
            // item is passed through new TemperatureVsHardness(d), so the copy and src do not
            // share the list object.
            this.TemperatureVsHardnessCurve = src.TemperatureVsHardnessCurve?.Select(d => new TemperatureVsHardness(d)).ToList();
            // The wear curve gets the same treatment, with each point rebuilt by new vec2d_t(d).
            this.TemperatureVsWearCoefficientCurve = src.TemperatureVsWearCoefficientCurve?.Select(d => new vec2d_t(d)).ToList();
        }

        /// <summary>
        /// 复制
        /// </summary>
        /// <param name="res">附加参数</param>
        /// <returns>新实例</returns>
        public object Duplicate(params object[] res)
        {
            // The res arguments are ignored; duplication is always the copy constructor.
            return new CutterMaterial(this);
        }

        /// <summary>
        /// 名字
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 说明
        /// </summary>
        public string Note { get; set; }

        
        /// <summary>
        /// 杨氏模量（GPa）
        /// </summary>
        public double ElasticModulus_GPa { get; set; }

        /// <summary>
        /// 泊松比
        /// </summary>
        public double PoissonRatio { get; set; }

        /// <summary>
        /// 抗拉强度（MPa）
        /// </summary>
        public double TensileStrength_MPa { get; set; }

        /// <summary>
        /// 屈服强度（MPa）
        /// </summary>
        public double YieldStrength_MPa { get; set; } = double.NaN;

        /// <summary>
        /// 不是塑性材料？
        /// </summary>
        public bool NotDuctile { get; set; }

        /// <summary>
        /// 断裂强度（MPa）
        /// </summary>
        public double FractureStrength_MPa { get; set; } = double.NaN;

        /// <summary>
        /// Weibull模数
        /// </summary>
        public double WeibullModulus { get; set; } = double.NaN;

        /// <summary>
        /// 应力极限（MPa），优先取屈服强度，其次取抗拉强度，皆无效时为 NaN。
        /// </summary>
        public double StressLimit_MPa
        {
            // Because this public property matches the interface member, it replaces
            // IStructureMaterial's default that always returns NaN.
            get
            {
                // NaN > 0 is false, so a NaN, zero or negative yield strength falls through to the
                // next check.
                if (YieldStrength_MPa > 0) return YieldStrength_MPa;
                // For example, the WC preset has no yield strength and a tensile strength of 344,
                // so this returns 344.
                if (TensileStrength_MPa > 0) return TensileStrength_MPa;
                // This is reached only when neither strength is positive.
                return double.NaN;
            }
        }

        /// <summary>
        /// 热膨胀系数（e-6/K)
        /// </summary>
        public double ThermalExpansionCoefficient_dMK { get; set; } = 6.7;

        /// <summary>
        /// 导热系数（W/m-K)
        /// </summary>
        public double HeatConductivity_WdmK { get; set; }

        /// <summary>
        /// 导热系数（W/mm-K)
        /// </summary>
        public double HeatConductivity_WdmmK
        {
            // Metres to millimetres divides by 1000; for example, 58 W/m-K reads as 0.058 W/mm-K.
            get => HeatConductivity_WdmK / 1000;
            // Setting 0.07 stores 70 in HeatConductivity_WdmK, the only stored conductivity value.
            set => HeatConductivity_WdmK = value * 1000;
        }


        /// <summary>
        /// 常压比热容（J/(g-K)）
        /// </summary>
        public double HeatCapacity_JdgK { get; set; }

        /// <summary>
        /// 密度g/m^3
        /// </summary>
        public double Density_gdm3
        {
            // One m³ is 1e6 cm³, so 15.63 g/cm³ reads as 1.563e7 g/m³. A NaN density stays NaN.
            get => Density_gdcm3 * 1e6;
            // Writing converts back to g/cm³, so every density view changes together.
            set => Density_gdcm3 = value * 1e-6;
        }


        /// <summary>
        /// 密度g/cm^3
        /// </summary>
        public double Density_gdcm3 { get; set; } = 15.63;


        /// <summary>
        /// 密度g/mm^3
        /// </summary>
        public double Density_gdmm3
        {
            // One cm³ is 1000 mm³, so 15.63 g/cm³ reads as 0.01563 g/mm³, the unit the interface's
            // thermal diffusivity formula divides by.
            get => Density_gdcm3 * 1e-3;
            // Setting 0.01495 stores 14.95 g/cm³.
            set => Density_gdcm3 = value * 1e3;
        }

        /// <summary>
        /// 有热常数？
        /// </summary>
        public bool HasThermalConstants =>
            !double.IsNaN(HeatConductivity_WdmK)
            && !double.IsNaN(Density_gdcm3)
            && !double.IsNaN(HeatCapacity_JdgK);

        /// <summary>
        /// 熔点温度（单位：K）
        /// </summary>
        public double MeltingTemperature_K { get; set; } = TemperatureUtil.CtoK(2870);

        /// <summary>
        /// 比熔解潜热（Jdg)
        /// </summary>
        public double FusionLatentHeat_Jdg { get; set; }

        /// <summary>
        /// 摩擦系数
        /// </summary>
        public double FrictionCoefficient { get; set; }

        /// <summary>
        /// 温度硬度曲线
        /// </summary>
        public List<TemperatureVsHardness> TemperatureVsHardnessCurve { get; set; }

        /// <summary>
        /// 温度磨损量曲线
        /// </summary>
        public List<vec2d_t> TemperatureVsWearCoefficientCurve { get; set; }

        /// <summary>
        /// 有磨损曲线？
        /// </summary>
        public bool HasWearCurves { get => TemperatureVsHardnessCurve?.Count > 0 && TemperatureVsWearCoefficientCurve?.Count > 0; }

        /// <summary>
        /// 构建默认实例
        /// </summary>
        public CutterMaterial() { }


        #region 预制实例

        /// <summary>
        /// 碳化钨
        /// </summary>
        public static CutterMaterial WC => new CutterMaterial()
        {
            Name = StringTable.CuttingToolMaterialCemented_carbide(),
            Note = StringTable.CuttingToolMaterialCemented_carbide(),
            ElasticModulus_GPa = 700,
            PoissonRatio = 0.24,
            TensileStrength_MPa = 344,
            NotDuctile = true,
            ThermalExpansionCoefficient_dMK = 6.7,
            HeatConductivity_WdmK = 58,
            HeatCapacity_JdgK = 0.24,
            Density_gdcm3 = 15.63,
            MeltingTemperature_K = TemperatureUtil.CtoK(2870),
            FusionLatentHeat_Jdg = 400,
            FrictionCoefficient = 0.44,
            TemperatureVsHardnessCurve = new List<TemperatureVsHardness>() {
                new TemperatureVsHardness(TemperatureUtil.CtoK(0), 1850),
                new TemperatureVsHardness(TemperatureUtil.CtoK(600),  600),
                new TemperatureVsHardness(TemperatureUtil.CtoK( 800),  400),
                new TemperatureVsHardness(TemperatureUtil.CtoK(1200),  300),
            },
            TemperatureVsWearCoefficientCurve = new List<vec2d_t>(){
                new vec2d_t(TemperatureUtil.CtoK(25)       , 1.19),
                new vec2d_t(TemperatureUtil.CtoK(200)    , 1.86),
                new vec2d_t(TemperatureUtil.CtoK(400)    , 7.1),
                new vec2d_t(TemperatureUtil.CtoK(600)    , 25.7)
            }
        };

        /// <summary>
        /// WC-Co6 800nm 刀具材质
        /// </summary>
        public static CutterMaterial WC_Co6_800nm => new CutterMaterial()
        {
            Name = StringTable.CuttingToolMaterialWC_Co6_800nm(),
            Note = StringTable.CuttingToolMaterialWC_Co6_800nm(),
            ElasticModulus_GPa = 600,
            PoissonRatio = 0.22,
            TensileStrength_MPa = 1440,
            NotDuctile = true,
            ThermalExpansionCoefficient_dMK = 6.7,
            HeatConductivity_WdmK = 70,
            HeatCapacity_JdgK = 0.34,
            Density_gdcm3 = 14.95,
            MeltingTemperature_K = TemperatureUtil.CtoK(2870),
            FusionLatentHeat_Jdg = 400,
            FrictionCoefficient = 0.44,
            TemperatureVsHardnessCurve = new List<TemperatureVsHardness>() {
                new TemperatureVsHardness(TemperatureUtil.CtoK(25), 17500),
                new TemperatureVsHardness(TemperatureUtil.CtoK(600),  14800),
                new TemperatureVsHardness(TemperatureUtil.CtoK(740),  12500),
                new TemperatureVsHardness(TemperatureUtil.CtoK( 900),  10000),
            },
            TemperatureVsWearCoefficientCurve = new List<vec2d_t>(){
                new vec2d_t(TemperatureUtil.CtoK(25)       , 1.19),
                new vec2d_t(TemperatureUtil.CtoK(200)    , 1.86),
                new vec2d_t(TemperatureUtil.CtoK(400)    , 7.1),
                new vec2d_t(TemperatureUtil.CtoK(600)    , 25.7)
            }
        };
        #endregion
    }
}
