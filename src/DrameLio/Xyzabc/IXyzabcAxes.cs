using TalvoVan.Topo;

namespace DrameLio.Xyzabc;

/// <summary>
/// XYZABC 数控机械的各个轴（包括直线轴和旋转轴）的信息。
/// </summary>
public interface IXyzabcAxes
{
    /// <summary>
    /// X 轴。
    /// </summary>
    DynamicTranslation GetTransformerX();

    /// <summary>
    /// Y 轴。
    /// </summary>
    DynamicTranslation GetTransformerY();

    /// <summary>
    /// Z 轴。
    /// </summary>
    DynamicTranslation GetTransformerZ();

    /// <summary>
    /// A 轴。
    /// </summary>
    DynamicRotation GetTransformerA();

    /// <summary>
    /// B 轴。
    /// </summary>
    DynamicRotation GetTransformerB();

    /// <summary>
    /// C 轴。
    /// </summary>
    DynamicRotation GetTransformerC();

    /// <summary>
    /// 获取机械的直线轴 X/Y/Z，以定义坐标系 Mc。
    /// </summary>
    public DynamicTranslation[] GetTransformerXyz()
    {
        return [GetTransformerX(), GetTransformerY(), GetTransformerZ()];
    }

    /// <summary>
    /// 获取机械的旋转轴 A/B/C。
    /// </summary>
    public IDynamicRotation[] GetTransformerAbc()
    {
        IDynamicRotation[] rotations = new DynamicRotation[] { GetTransformerA(), GetTransformerB(), GetTransformerC() };
        return rotations;
    }
}
