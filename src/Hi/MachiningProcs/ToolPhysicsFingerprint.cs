namespace Hi.MachiningProcs;

/// <summary>
///   铣刀侧物理输入的结构指纹。
/// </summary>
/// <param name="ShaperProfileHash">外形剖面的哈希。</param>
/// <param name="FluteShapeHash">刃形的哈希。</param>
/// <param name="FluteAnglesHash">刃角的哈希。</param>
/// <param name="ExtensionInputsHash">扩展输入的哈希。</param>
/// <param name="FrictionCoefficient">摩擦系数。</param>
public sealed record ToolPhysicsFingerprint(
    ulong ShaperProfileHash,
    ulong FluteShapeHash,
    ulong FluteAnglesHash,
    ulong ExtensionInputsHash,
    double FrictionCoefficient);
