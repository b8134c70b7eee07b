namespace Hi.MachiningProcs;

/// <summary>
///   工件侧物理输入的结构指纹：切削条件与工件材质。
/// </summary>
/// <param name="CuttingParaHash">切削条件的哈希。</param>
/// <param name="WorkpieceMaterialHash">工件材质的哈希。</param>
public sealed record WorkpiecePhysicsFingerprint(ulong CuttingParaHash, ulong WorkpieceMaterialHash);
