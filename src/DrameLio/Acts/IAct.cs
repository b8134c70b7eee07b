namespace DrameLio.Acts;

/// <summary>
/// 数控程序解释出的一个动作（状态变更、运动或步）。
/// </summary>
public interface IAct
{
}
