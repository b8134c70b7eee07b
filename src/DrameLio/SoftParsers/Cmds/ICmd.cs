namespace DrameLio.SoftParsers.Cmds;

/// <summary>
/// One command of a <see cref="CmdBlock"/>.
/// </summary>
public interface ICmd
{
}
