using Hi.Geom;
using DrameLio.Xyzabc;

using System.Text.Json.Nodes;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// 变换链（Chain）条目的读写与合成工具。
/// </summary>
public static class TransformationUtil
{
    /// <summary>
    /// Chain 条目标识键：来源标识。
    /// </summary>
    public const string SourceKey = "Source";

    /// <summary>Source of the tilt rotation entry (the one TiltTransformUtil composes).</summary>
    public const string Transform = Hi.NcParsers.LogicSyntaxs.AccumulatedState.TiltTransformSyntax;

    // Keys of the tool-axis alignment request that a tilt cycle hands to the motion logic.
    public const string ApplyArguments = nameof(ApplyArguments), ApplyMethod = nameof(ApplyMethod), Drago = nameof(Drago);
    public const string PrevP1K = nameof(PrevP1K), PrevP2K = nameof(PrevP2K), PrevP3K = nameof(PrevP3K);

    /// <summary>
    /// Chain 条目标识键：4D 矩阵。
    /// </summary>
    public const string Mat4dKey = "Mat4d";

    /// <summary>
    /// Chain 条目标识键：条目类型。
    /// </summary>
    public const string KindKey = "Kind";

    /// <summary>
    /// 静态条目。
    /// </summary>
    public const string KindStatic = "Static";

    /// <summary>
    /// 动态条目。
    /// </summary>
    public const string KindDynamic = "Dynamic";

    /// <summary>
    /// 枢轴变换来源标识。
    /// </summary>
    public const string PivotTransformSource = "PivotTransform";

    /// <summary>
    /// 万向头部补偿来源标识。
    /// </summary>
    public const string ToolHeightCompensationSource = "ToolHeightCompensation";

    /// <summary>
    /// 设置或替换 Chain 中指定 Source 的条目。
    /// </summary>
    /// <param name="json">动作位置的 JsonObject。</param>
    /// <param name="source">来源标识。</param>
    /// <param name="kind">条目类型：<see cref="KindStatic"/> 或 <see cref="KindDynamic"/>。</param>
    /// <param name="mat">4D 仿射矩阵。</param>
    public static void AddOrReplaceTransform(JsonObject json, string source, string kind, mat4d_t mat)
    {
        var chain = GetOrCreateChainArray(json);

        // 替换已有相同 Source 的条目
        for (var i = 0; i < chain.Count; i++)
        {
            if (chain[i] is JsonObject obj && obj[SourceKey]?.GetValue<string>() == source)
            {
                chain[i] = MakeEntry(source, kind, mat);
                return;
            }
        }

        chain.Add(MakeEntry(source, kind, mat));
    }

    /// <summary>
    /// 在指定 Source 条目之前插入新条目。
    /// 已有相同 Source 的条目先被移除；找不到 beforeSource 时追加到末尾。
    /// </summary>
    /// <param name="json">动作位置的 JsonObject。</param>
    /// <param name="source">新条目的来源标识。</param>
    /// <param name="kind">条目类型。</param>
    /// <param name="mat">4D 仿射矩阵。</param>
    /// <param name="beforeSource">插入到此 Source 之前。</param>
    public static void InsertTransformBefore(JsonObject json, string source, string kind, mat4d_t mat, string beforeSource)
    {
        var chain = GetOrCreateChainArray(json);

        // 替换新条目自身的旧值
        for (var i = 0; i < chain.Count; i++)
        {
            if (chain[i] is JsonObject obj && obj[SourceKey]?.GetValue<string>() == source)
            {
                chain.RemoveAt(i);

                break;
            }
        }

        // 找到 beforeSource 位置，在其前插入
        for (var i = 0; i < chain.Count; i++)
        {
            if (chain[i] is JsonObject obj && obj[SourceKey]?.GetValue<string>() == beforeSource)
            {
                chain.Insert(i, MakeEntry(source, kind, mat));

                return;
            }
        }

        chain.Add(MakeEntry(source, kind, mat));
    }

    /// <summary>
    /// 沿 Chain 顺序逐个将 4D 矩阵相乘，返回累积变换。
    /// </summary>
    /// <param name="json">动作位置的 JsonObject。</param>
    /// <returns>累积变换矩阵。Chain 不存在或为空返回 identity。</returns>
    public static mat4d_t GetComposedTransform(JsonObject json)
    {
        if (json[ChainKey] is not JsonArray chain)
        {
            return new mat4d_t();
        }

        var result = new mat4d_t();

        foreach (var node in chain)
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            ValidateChainEntry(entry);

            if (entry[Mat4dKey] == null)
            {
                continue;
            }

            result *= ReadMat(entry);
        }

        return result;
    }

    /// <summary>
    /// 判断 Chain 中是否存在指定 Source 的条目。
    /// </summary>
    /// <param name="json">动作位置的 JsonObject。</param>
    /// <param name="source">来源标识。</param>
    public static bool HasTransformEntry(JsonObject json, string source)
    {
        if (json[ChainKey] is not JsonArray chain)
        {
            return false;
        }

        foreach (var node in chain)
        {
            if (node is JsonObject obj && obj[SourceKey]?.GetValue<string>() == source)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 返回指定 Source 条目的 4D 矩阵；不存在或无矩阵返回 identity。
    /// </summary>
    /// <param name="json">动作位置的 JsonObject。</param>
    /// <param name="source">来源标识。</param>
    public static mat4d_t GetTransformBySource(JsonObject json, string source)
    {
        if (json[ChainKey] is not JsonArray chain)
        {
            return new mat4d_t();
        }

        foreach (var node in chain)
        {
            if (node is JsonObject obj && obj[SourceKey]?.GetValue<string>() == source)
            {
                ValidateChainEntry(obj);

                return ReadMat(obj);
            }
        }

        return new mat4d_t();
    }

    /// <summary>
    /// 按指定 ABC 边界沿 Chain 逐条目相乘，返回累积变换矩阵。
    ///     <para>
    ///         动态条目按 Source 以当前 ABC 重算：ToolHeightCompensation 重建刀具高度平移；
    ///         PivotTransform 在原矩阵后乘以 B(endpoint) · B(step)⁻¹。
    ///     </para>
    /// </summary>
    /// <param name="json">动作位置的 JsonObject。</param>
    /// <param name="stepAbc_rad">当前步 ABC 角度（弧度）。NaN 按 0 处理。</param>
    /// <param name="endpointAbc_rad">终点 ABC 角度（弧度）。NaN 按 0 处理。</param>
    /// <param name="kinematics">机床运动学。为 <c>null</c> 时动态条目保持原矩阵。</param>
    /// <param name="toolHeightOffset_mm">万向头部补偿高度（mm）。</param>
    /// <returns>按指定 ABC 边界计算的累积变换矩阵。Chain 不存在返回 identity。</returns>
    public static mat4d_t GetComposedTransformAtAbc(
        JsonObject json,
        vec3d_t stepAbc_rad,
        vec3d_t endpointAbc_rad,
        IMachineKinematics kinematics,
        double toolHeightOffset_mm)
    {
        if (json[ChainKey] is not JsonArray chain)
        {
            return new mat4d_t();
        }

        // 动态条目需要具体有限 ABC；缺失时按 0 处理。
        var stepAbc = SanitizeAbc(stepAbc_rad);
        var endpointAbc = SanitizeAbc(endpointAbc_rad);
        var result = new mat4d_t();

        foreach (var node in chain)
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            var kind = ValidateChainEntry(entry);

            if (entry[Mat4dKey] == null)
            {
                continue;
            }

            var mat = ReadMat(entry);

            // 动态条目：按 Source 标识识别并应用相应变换公式
            if (kind == KindDynamic && kinematics != null)
            {
                var source = entry[SourceKey]?.GetValue<string>();

                if (source == ToolHeightCompensationSource)
                {
                    mat = MakeToolHeightMat(kinematics, stepAbc, toolHeightOffset_mm);
                }
                else if (source == PivotTransformSource)
                {
                    // 变换公式 = M_pivot(endpoint) · B(endpoint) · B(step)⁻¹
                    mat = mat * BuildKinematicRotation(kinematics, endpointAbc) * BuildKinematicRotation(kinematics, stepAbc).GetInverse();
                }
            }

            result *= mat;
        }

        return result;
    }

    private static vec3d_t SanitizeAbc(vec3d_t d) => new(double.IsNaN(d.X) ? 0 : d.X, double.IsNaN(d.Y) ? 0 : d.Y, double.IsNaN(d.Z) ? 0 : d.Z);

    /// <summary>
    /// 变换公式是否含动态条目。
    /// </summary>
    /// <param name="json">动作位置的 JsonObject。</param>
    public static bool HasDynamicEntry(JsonObject json)
    {
        if (json[ChainKey] is not JsonArray chain)
        {
            return false;
        }

        foreach (var node in chain)
        {
            if (node is JsonObject entry && ValidateChainEntry(entry) == KindDynamic)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 变换公式是否存在。
    /// </summary>
    public static bool HasChain(JsonObject json) => json[ChainKey] is JsonArray;

    /// <summary>
    /// 按给定 ABC 重建动态条目矩阵。
    /// </summary>
    /// <param name="json">动作位置的 JsonObject。</param>
    /// <param name="stepAbc_rad">当前步 ABC 角度（弧度）。</param>
    /// <param name="endpointAbc_rad">终点 ABC 角度（弧度）。</param>
    /// <param name="kinematics">机床运动学。为 <c>null</c> 时不做任何修改。</param>
    /// <param name="toolHeightOffset_mm">万向头部补偿高度（mm）。</param>
    public static void RebuildDynamicEntriesAtAbc(
        JsonObject json,
        vec3d_t stepAbc_rad,
        vec3d_t endpointAbc_rad,
        IMachineKinematics kinematics,
        double toolHeightOffset_mm)
    {
        if (kinematics == null || json[ChainKey] is not JsonArray chain)
        {
            return;
        }

        var stepAbc = SanitizeAbc(stepAbc_rad);
        var endpointAbc = SanitizeAbc(endpointAbc_rad);

        foreach (var node in chain)
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            if (ValidateChainEntry(entry) != KindDynamic)
            {
                continue;
            }

            if (entry[Mat4dKey] == null)
            {
                continue;
            }

            // 按 Source 路由；未知 Source 保持原矩阵
            var source = entry[SourceKey]?.GetValue<string>();
            mat4d_t mat;

            if (source == ToolHeightCompensationSource)
            {
                mat = MakeToolHeightMat(kinematics, stepAbc, toolHeightOffset_mm);
            }
            else if (source == PivotTransformSource)
            {
                mat = ReadMat(entry) * BuildKinematicRotation(kinematics, endpointAbc) * BuildKinematicRotation(kinematics, stepAbc).GetInverse();
            }
            else
            {
                continue;
            }

            var arr = new JsonArray();

            for (var i = 0; i < 16; i++)
            {
                arr.Add(mat.m[i]);
            }

            entry[Mat4dKey] = arr;
        }
    }

    /// <summary>
    /// 构造万向头部补偿变换矩阵。
    /// </summary>
    public static mat4d_t MakeToolHeightMat(IMachineKinematics kinematics, vec3d_t abc_rad, double height_mm)
    {
        var p = kinematics.McToPn(new dvec3d_t(vec3d_t.Zero, abc_rad));
        var normal = p.Normal;
        return new mat4d_t { Trans = normal * height_mm };
    }

    /// <summary>
    /// 构造枢轴变换矩阵，preFrame 取零位 MC 对应的 PN 点平移。
    /// </summary>
    public static mat4d_t MakePivotTransformMat(IMachineKinematics kinematics, vec3d_t abc_rad)
    {
        return MakePivotTransformMat(
            kinematics,
            abc_rad,
            new mat4d_t { Trans = kinematics.McToPn(new dvec3d_t(vec3d_t.Zero, vec3d_t.Zero)).Point });
    }

    /// <summary>
    /// 构造枢轴变换矩阵：preFrame · B(abc)⁻¹。
    /// </summary>
    /// <param name="kinematics">机床运动学。</param>
    /// <param name="abc_rad">ABC 角度（弧度）。</param>
    /// <param name="preFrameToPn">M(pivot) 之前的坐标变换。</param>
    public static mat4d_t MakePivotTransformMat(IMachineKinematics kinematics, vec3d_t abc_rad, mat4d_t preFrameToPn)
    {
        var bMat = BuildKinematicRotation(kinematics, abc_rad);

        return preFrameToPn * bMat.GetInverse();
    }

    /// <summary>
    /// 构造运动学旋转矩阵 B(abc)，表达 PN 上任意几何体因机床运动而经历的平移与旋转。
    ///     <para>
    ///         通过探针法构造：取原点与三个单位向量在给定 ABC 下的 PN 点。
    ///     </para>
    /// </summary>
    private static mat4d_t BuildKinematicRotation(IMachineKinematics kinematics, vec3d_t abc_rad)
    {
        var origin = kinematics.McToPn(new dvec3d_t(vec3d_t.Zero, abc_rad)).Point;
        var px = kinematics.McToPn(new dvec3d_t(vec3d_t.UnitX, abc_rad)).Point;
        var py = kinematics.McToPn(new dvec3d_t(vec3d_t.UnitY, abc_rad)).Point;
        var pz = kinematics.McToPn(new dvec3d_t(vec3d_t.UnitZ, abc_rad)).Point;
        var bx = px - origin;
        var by = py - origin;
        var bz = pz - origin;

        var m = new mat4d_t();
        m.m[0] = bx.X;
        m.m[1] = bx.Y;
        m.m[2] = bx.Z;
        m.m[3] = 0;
        m.m[4] = by.X;
        m.m[5] = by.Y;
        m.m[6] = by.Z;
        m.m[7] = 0;
        m.m[8] = bz.X;
        m.m[9] = bz.Y;
        m.m[10] = bz.Z;
        m.m[11] = 0;
        m.m[12] = origin.X;
        m.m[13] = origin.Y;
        m.m[14] = origin.Z;
        m.m[15] = 1;

        return m;
    }

    /// <summary>
    /// 获取或创建 Chain 数组。
    /// </summary>
    static JsonArray GetOrCreateChainArray(JsonObject d)
    {
        if (d[ChainKey] is JsonArray existing)
        {
            return existing;
        }

        var arr = new JsonArray();
        d[ChainKey] = arr;

        return arr;
    }

    /// <summary>
    /// 构造一个新的 Chain 条目 JsonObject。
    /// Kind 必须为 Static 或 Dynamic。
    /// </summary>
    static JsonObject MakeEntry(string source, string kind, mat4d_t mat)
    {
        if (kind != KindStatic && kind != KindDynamic)
        {
            throw new ArgumentException($"TransformationUtil.MakeEntry: Source '{source}' 必须指定 Kind='{KindStatic}' 或 '{KindDynamic}'，收到 '{kind ?? "(null)"}'。", nameof(kind));
        }

        var arr = new JsonArray();

        for (var i = 0; i < 16; i++)
        {
            arr.Add(mat.m[i]);
        }

        return new JsonObject
        {
            [SourceKey] = source,
            [KindKey] = kind,
            [Mat4dKey] = arr
        };
    }

    /// <summary>
    /// 从条目 JsonObject 读回 mat4d_t。
    /// </summary>
    static mat4d_t ReadMat(JsonObject entry)
    {
        if (entry[Mat4dKey] is not JsonArray arr || arr.Count != 16)
        {
            return new mat4d_t();
        }

        var result = new mat4d_t();

        for (var i = 0; i < 16; i++)
        {
            result.m[i] = arr[i].GetValue<double>();
        }

        return result;
    }

    /// <summary>
    /// 校验 Chain 条目结构完整性。
    ///     <para>
    ///         契约：每个条目的 Kind 必须为 Static 或 Dynamic。
    ///         Kind 字段一律显性写出，不依赖 Mat4d 去推断类型。
    ///     </para>
    /// </summary>
    /// <returns>条目的 Kind（已校验）。</returns>
    static string ValidateChainEntry(JsonObject entry)
    {
        var kindRaw = entry[KindKey]?.GetValue<string>();

        if (kindRaw != KindStatic && kindRaw != KindDynamic)
        {
            var source = entry[SourceKey]?.GetValue<string>() ?? "(null)";

            throw new InvalidOperationException($"TransformationUtil: Source '{source}' 的 {KindKey} 必须为 '{KindStatic}' 或 '{KindDynamic}'，收到 '{kindRaw ?? "(null)"}'");
        }

        return kindRaw;
    }

    /// <summary>
    /// Chain 数组的 JSON 键。
    /// </summary>
    static readonly string ChainKey = TransformationExpressionContract.Chain;
}
