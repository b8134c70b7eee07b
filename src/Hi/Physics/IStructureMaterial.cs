using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Physics
{
    /// <summary>
    /// 材质
    /// </summary>
    public interface IStructureMaterial : IMakeXmlSource, IDuplicate, INameNote
    {
        /// <summary>
        /// 导热系数（W/m-K)
        /// </summary>
        double HeatConductivity_WdmK { get; set; }

        /// <summary>
        /// 导热系数（W/mm-K)
        /// </summary>
        double HeatConductivity_WdmmK { get => HeatConductivity_WdmK / 1000; set => HeatConductivity_WdmK = value * 1000; }

        /// <summary>
        /// 常压比热容（J/(g-K)）
        /// </summary>
        double HeatCapacity_JdgK { get; set; }

        /// <summary>
        /// 密度g/cm^3
        /// </summary>
        double Density_gdcm3 { get; set; }

        /// <summary>
        /// 密度g/mm^3
        /// </summary>
        double Density_gdmm3 { get => Density_gdcm3 * 0.001; set => Density_gdcm3 = value * 1000; }

        /// <summary>
        /// 杨氏模量（GPa）
        /// </summary>
        double ElasticModulus_GPa { get; set; }


        /// <summary>
        /// 热扩散率mm^2/s
        /// </summary>
        double ThermalDiffusivity_mm2dsK { get => HeatConductivity_WdmmK / (HeatCapacity_JdgK * Density_gdmm3); }

        /// <summary>
        /// 有热常数？
        /// </summary>
        bool HasThermalConstants => !double.IsNaN(HeatConductivity_WdmK) && !double.IsNaN(Density_gdcm3) && !double.IsNaN(HeatCapacity_JdgK);

        /// <summary>
        /// 应力极限
        /// </summary>
        double StressLimit_MPa { get => double.NaN; }

        /// <summary>
        /// 抗拉极限
        /// </summary>
        double TensileStrength_MPa { get => double.NaN; }

        /// <summary>
        /// 断裂强度
        /// </summary>
        double FractureStrength_MPa { get => double.NaN; }

        /// <summary>
        /// Weibull模数
        /// </summary>
        double WeibullModulus { get => double.NaN; }
    }
}
