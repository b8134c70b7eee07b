namespace DrameLio.Acts;

public interface IActTooling : IAct
{
    /// <summary>
    /// NC工具号
    /// </summary>
    int ToolId { get; set; }
}
