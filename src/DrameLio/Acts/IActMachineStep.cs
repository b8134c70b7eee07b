namespace DrameLio.Acts;

/// <summary>
/// 直接对应一个机床步的动作。
/// </summary>
public interface IActMachineStep : IAct
{
}
