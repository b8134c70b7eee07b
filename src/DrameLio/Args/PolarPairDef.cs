using Hi.Geom;
using System.Text.Json.Nodes;

namespace DrameLio.Args;

/// <summary>
/// Polar 成员定义了哪一对分量表示线性量，哪一个轴表示转角。
/// </summary>
public sealed class PolarPairDef
{
    /// <summary>
    /// 提供极坐标模式。
    /// </summary>
    public PolarModeDirEnum Mode => PolarModeDir;
    /// <summary>
    /// 线性半径所在工件坐标系轴的索引（在 9 分量张量及 3 位向量上通用的那条轴）。
    /// 当 Mode 为 XC 时 LinearIndex 为 0（X 轴），当 Mode 为 YA 时 LinearIndex 为 1（Y 轴），当 Mode 为 ZB 时 LinearIndex 为 2（Z 轴）。
    /// </summary>
    public int LinearIndex => Linear;
    /// <summary>
    /// 与线性轴配对的工件坐标轴的索引。
    /// </summary>
    public int NormalIndex => Normal;
    /// <summary>
    /// 在求位置时，其对应的转角或距离保持不变的轴的索引。
    /// </summary>
    public int KeepIndex => Keep;
    /// <summary>
    /// 提供旋转轴的名字。
    /// </summary>
    public string? RotaryAxis => Rotary;
    /// <summary>
    /// 该模式下直径编程为真，否则为半径编程。
    /// </summary>
    public bool IsDiameterProgrammed => IsDiameter;

    /// <summary>
    /// 线性位置的轴名（X/Y/Z）。
    /// </summary>
    public string LinearWord => "XYZ"[ LinearIndex ].ToString();

    /// <summary>
    /// 法向分量的轴名（X/Y/Z）：XC→Z, YA→X, ZB→Y。
    /// </summary>
    public string DepthWord => "XYZ"[ NormalIndex ].ToString();

    private readonly PolarModeDirEnum PolarModeDir;
    private readonly int Linear;
    private readonly int Normal;
    private readonly int Keep;
    private readonly string Rotary;
    private readonly bool IsDiameter;
    private PolarPairDef( PolarModeDirEnum mode, int linearIndex, int normalIndex, int keepIndex, string rotary, bool isDiameter )
    {
        PolarModeDir = mode;
        Linear       = linearIndex;
        Normal       = normalIndex;
        Keep         = keepIndex;
        Rotary       = rotary;
        IsDiameter   = isDiameter;
    }
    /// <summary>
    /// 极坐标定义：XC 模式（线性项索引 0、法向项索引 2、保持项索引 1，直径编程）。
    /// </summary>
    public static readonly PolarPairDef ZNormalPair = new(
        PolarModeDirEnum.XC, linearIndex: 0, normalIndex: 2, keepIndex: 1,
        rotary: Common.C_k, isDiameter: true );
    /// <summary>
    /// 极坐标定义：YA 模式（线性项索引 1、法向项索引 0、保持项索引 2）。
    /// </summary>
    public static readonly PolarPairDef XNormalPair = new(
        PolarModeDirEnum.YA, linearIndex: 1, normalIndex: 0, keepIndex: 2,
        rotary: Common.A_a, isDiameter: false );
    /// <summary>
    /// 极坐标定义：ZB 模式（线性项索引 2、法向项索引 1、保持项索引 0）。
    /// </summary>
    public static readonly PolarPairDef YNormalPair = new(
        PolarModeDirEnum.ZB, linearIndex: 2, normalIndex: 1, keepIndex: 0,
        rotary: Common.B_b, isDiameter: false );

    /// <summary>
    /// 由 mode 得到对应的极坐标定义。
    /// </summary>
    public static PolarPairDef FromMode( PolarModeDirEnum mode )
    {
        return mode switch
        {
            PolarModeDirEnum.YA => XNormalPair,
            PolarModeDirEnum.ZB => YNormalPair,
            _                   => ZNormalPair,
        };
    }

    /// <summary>
    /// 由 dir 文本（"YA"/"ZB"，其它→XC）反解为极坐标定义。
    /// </summary>
    public static PolarPairDef FromDir( string dir )
    {
        return dir == Common.C__YA
            ? XNormalPair
            : dir == Common.C__ZB
                ? YNormalPair
                : ZNormalPair;
    }

    /// <summary>
    /// 模式方向词。
    /// </summary>
    public string Dir => Mode.ToString();

    /// <summary>
    /// 由一对线性量求发令点，其它分量取自基础点。
    /// </summary>
    /// <param name="radius">线性量，如半径等的径向量。</param>
    /// <param name="depth">法向轴的量。</param>
    /// <param name="basePoint">基础点。</param>
    /// <returns>发令点。</returns>
    public vec3d_t ComposePoint( double radius, double depth, vec3d_t basePoint )
    {
        var actualPoint = new vec3d_t( basePoint )
        {
            [ LinearIndex ]  = radius,
            [ NormalIndex ] = depth
        };
        
        return actualPoint;
    }
    
    /// <summary>
    /// 由一个转角量求发令转角向量，其它分量取自基础转角。
    /// </summary>
    /// <param name="angle_rad">转角量。</param>
    /// <param name="baseAbc_rad">基础转角。</param>
    /// <returns>发令转角向量。</returns>
    public vec3d_t ComposeAbc( double angle_rad, vec3d_t baseAbc_rad )
    {
        var actualAbc = new vec3d_t( baseAbc_rad )
        {
            [ NormalIndex ] = angle_rad
        };
        
        return actualAbc;
    }

    /// <summary>
    /// 从转角三元组中取该模式对应的转角分量。
    /// </summary>
    public double GetRotary_rad( vec3d_t abc_rad ) => abc_rad[ NormalIndex ];
}
