using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.Syntaxs
{
    /// <summary>
    /// INcSyntax インターフェース<br/>
    /// ==========<br/>
    /// このインターフェースを実装した C# クラスは<br/>
    /// JsonObject に特定の機能を実装するものとなる
    /// </summary>
    public interface INcSyntax
    {
        string Name { get; }
        JsonObject ToArranged(JsonObject src);
    }
}
