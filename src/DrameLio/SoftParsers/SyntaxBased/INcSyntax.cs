/*
 * A named syntax that maps a source JsonObject to an arranged JsonObject.
 */
using Hi.Geom;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.SyntaxBased
{
    public interface INcSyntax
    {
        string Name { get; }

        JsonObject ToArranged(JsonObject src);
    }
}
