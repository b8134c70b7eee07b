namespace DrameLio.Acts;

/// <summary>
/// 不产生加工步的动作。
/// </summary>
public interface IActSkip : IAct
{
}
