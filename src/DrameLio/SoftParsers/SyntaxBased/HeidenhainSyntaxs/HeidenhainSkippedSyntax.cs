/*
 * Moves a line's unmanaged text into Skipped when it has the unsupported or option flag, else into
 * Ignored when the skipped-index symbol is grabbed. In both cases the text is then cleared. Every
 * path returns a deep clone.
 */
using SoftNcUtil = Hi.NcParsers.SoftNcUtil;
using DrameLio.SoftParsers.Syntaxs;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;

public class HeidenhainSkippedSyntax : INcSyntax
{
    public string Name => My.Resources.AttrHeidenhainSkipped;

    public JsonObject ToArranged(JsonObject src)
    {
        var rst = (src.DeepClone() as JsonObject)!;
        if (!rst.TryGetPropertyValue(My.Resources.AttrUnManagedText, out var node))
            return rst;

        // Requires the property to hold a non-null string.
        var text = node!.GetValue<string>();

        if (SoftNcUtil.HasAnyFlag(text, [My.Resources.HeidenhainUnSupportedFlag, My.Resources.HeidenhainOptionFlag]))
        {
            rst[My.Resources.AttrSkipped] = text;
            text = My.Resources.SkippedIndexNoSymbol;
        }
        else if (SoftNcUtil.GrabFlag(ref text, My.Resources.SkippedIndexSymbol))
        {
            rst[My.Resources.AttrIgnored] = text;
            text = My.Resources.SkippedIndexNoSymbol;
        }

        rst[My.Resources.AttrUnManagedText] = text;

        return rst;
    }
}
