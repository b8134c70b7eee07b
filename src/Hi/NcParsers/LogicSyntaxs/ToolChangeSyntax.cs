/*
 * Builds each piece's tool-change section from its tool-use words and the preceding piece's
 * section, carrying ids forward piece by piece, so pieces must be built in order. Build reads the
 * T word and consumes the first prepared word through findPt. It detects and removes
 * reverse-startup flags. A piece interrupts when reverse-startup is present, or when it has a T
 * word and the trigger config makes T words trigger a change. Missing ids are filled from the
 * previous section. Interrupts may raise a warning when the preceding spindle state names a
 * different tool. ReadEquippedToolId later reads the finished section back.
 */
namespace Hi.NcParsers.LogicSyntaxs;

using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;

/// <summary>
/// 换刀指令
/// </summary>
public class ToolChangeSyntax : ISituNcSyntax
{
    /// <summary>
    /// These public key constants are not used by the lookups in this class, which go through the
    /// string table.
    /// </summary>
    public const string SectionName = "ToolChange";
    public const string ToolIdKey = "ToolId";
    public const string IsChangeKey = "IsChange";
    public const string TermKey = "Term";
    public const string ToolWordTerm = "T";
    public const string PreparedToolIdKey = "PreparedToolId";
    public const string EquippedToolIdKey = "EquippedToolId";

    public static void Reg(XFactory? factory = null)
    {
        if (factory == null)
            factory = XFactory.Default;
        factory.Generators.TryAdd(XName, (el, _, _, _, _) => new ToolChangeSyntax());
    }

    public static string XName => StringTable.CachedString3667();

    /// <summary>
    /// HasToolSwapCommand checks these keys; any one present, as a key or as a flag inside an
    /// array, counts as an explicit swap.
    /// </summary>
    private static readonly string[] ToolChangeFlagKeys = [
        StringTable.CachedText318()
        , StringTable.CachedText357()
        , StringTable.CachedText358()
        , StringTable.CachedString860()];


    public XElement MakeXmlSource(string baseDirectory, string relFile
        , bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList
        , NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        // An existing section is left as is, so building a piece twice has no further effect.
        if (json[StringTable.CachedString793()] != null) return;
        //使用目标工具
        var useToolUse = json[StringTable.CachedText293()]?.AsObject();
        var t = useToolUse?[StringTable.CachedText322()];
        var pt = findPt(useToolUse);
        // The call also removes the flags it finds, so it must run only once per piece.
        var isReverseStarup = IsReverseStarupValue(useToolUse);
        bool isChange, isInterrupt;
        if (t is not null && !isReverseStarup)
        {
            // Without an IToolChangeTriggerConfig a T word only sets the current id and does not
            // interrupt.
            isChange = ncDependencyList?.OfType<IToolChangeTriggerConfig>().FirstOrDefault()?.ToolWordTriggersChange ?? false;
        }
        else isChange = false;
        isInterrupt = isReverseStarup || isChange;
        if(t is not null) useToolUse?.Remove(StringTable.CachedText322());
        
        // Prunes entries left empty by the removals above, only on interrupting pieces.
        if(isInterrupt) SoftNcUtil.PruneEmptyEntries(json);
        //找出前一个MC
        var prevMcSy = syntaxPieceNode.Previous?.Value.JsonObject[StringTable.CachedString793()]?.AsObject();
        var currentMcProgramId = prevMcSy?[StringTable.CachedString820()];
        var preparedMcProgramId = prevMcSy?[StringTable.CachedString3469()];
        var executingMcProgramId = prevMcSy?[StringTable.CachedString3668()];
        if(prevMcSy is not null 
            && (prevMcSy[StringTable.CachedString794()]?.GetValue<bool>() ?? false))
        {
            // When the previous piece performed a change, its current id becomes the executing id.
            executingMcProgramId = currentMcProgramId;
        }
        // Example: previous current 3, prepared 5. A reverse-startup with no T gives current 5 and
        // prepared null. A plain piece with no words gives current 3 and prepared 5.
        var currentT = t ?? (isInterrupt ? (preparedMcProgramId ?? currentMcProgramId) : currentMcProgramId);
        var preparedT = pt ?? (isInterrupt ? null : preparedMcProgramId);
        
        // Pieces with no tool id that do not interrupt get no section.
        if(currentT == null && !isInterrupt)
            return;
        if (isInterrupt && JsonUtil.GetInt(currentT) is { } toolId)
            WarnIfSpindleToolMismatch(syntaxPieceNode, toolId, ncDiagnosticProgress);
        var jj = new JsonObject();
        if (currentT != null)
            jj[StringTable.CachedString820()] = currentT.DeepClone();
        if (preparedT != null)
            jj[StringTable.CachedString3469()] = preparedT.DeepClone();
        jj[StringTable.CachedString794()] = isInterrupt;
        // Reverse-startup takes precedence over a T-word change when setting the term.
        if (isReverseStarup)
            jj[StringTable.CachedText447()] = StringTable.CachedString2215();
        else if (isChange)
            jj[StringTable.CachedText447()] = StringTable.CachedText322();
        // The executing id is stored only on non-interrupting pieces; on interrupts
        // ReadEquippedToolId uses the current id instead.
        if (!isInterrupt && executingMcProgramId != null)
            jj[StringTable.CachedString3668()] = executingMcProgramId.DeepClone();
        
        json[StringTable.CachedString793()] = jj;
        
    }

    private static void WarnIfSpindleToolMismatch(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, int toolId
        , NcDiagnosticProgress? ncDiagnosticProgress)
    {
        // No warning at a reset edge, without a previous spindle section, with a different term, a
        // non-integer or zero spindle tool, the same tool, or an explicit swap on this piece.
        if (ProgramEndSyntax.IsResetEdge(syntaxPieceNode))
            return;
        var prevSpindle = syntaxPieceNode.Previous?.Value.JsonObject[StringTable.CachedText426()]?.AsObject();
        if (prevSpindle == null)
            return;
        if (prevSpindle[StringTable.CachedText447()]?.GetValue<string>() != StringTable.CachedText318())
            return;
        if (prevSpindle[StringTable.CachedString3034()] is not JsonValue spindleToolValue
            || !spindleToolValue.TryGetValue<int>(out var spindleToolId))
            return;
        if (spindleToolId == 0 || spindleToolId == toolId)
            return;
        if (HasToolSwapCommand(syntaxPieceNode.Value.JsonObject, toolId))
            return;
        // The format receives toolId, the previous spindle tool, then toolId twice more; for
        // example tool 4 after spindle tool 2 passes 4, 2, 4, 4.
        ncDiagnosticProgress?.ValidationWarningFmt(syntaxPieceNode.Value, StringTable.CachedString3669()
            , FormattableStringFactory.Create(StringTable.CachedString3670(), toolId, spindleToolId, toolId, toolId), null);
    }

    private static bool HasToolSwapCommand(JsonObject json, int toolId)
    {
        // A spindle section alone decides the result; tool-use flags are checked only when it is
        // absent.
        var spindle = json[StringTable.CachedText426()]?.AsObject();
        if (spindle != null)
        {
            if (spindle[StringTable.CachedText447()]?.GetValue<string>() == StringTable.CachedString860())
                return true;
            return spindle[StringTable.CachedString3034()] is JsonValue spindleToolValue
                && spindleToolValue.TryGetValue<int>(out var spindleToolId)
                && spindleToolId == toolId;
        }
        var useToolUse = json[StringTable.CachedText293()]?.AsObject();
        if (useToolUse == null)
            return false;
        foreach (var key in ToolChangeFlagKeys)
        {
            if (useToolUse[key] != null || SoftNcUtil.HasFlagInArray(useToolUse, key))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the current id when the change flag is true, otherwise the executing id, through
    /// JsonUtil.GetInt; returns null when there is no section.
    /// </summary>
    public static int? ReadEquippedToolId(JsonObject json)
    {
        var toolChange = json[StringTable.CachedString793()]?.AsObject();
        if (toolChange == null)
            return null;
        return JsonUtil.GetInt((toolChange[StringTable.CachedString794()]?.GetValue<bool>() ?? false)
            ? toolChange[StringTable.CachedString820()]
            : toolChange[StringTable.CachedString3668()]);
    }

    /// <summary>
    /// Takes and removes the first element of the T array in the word object, dropping the array
    /// and word object once empty. For example, [7, 9] returns a clone of 7 and leaves [9].
    /// </summary>
    private static JsonNode? findPt(JsonObject? useToolUse)
    {
        //尝试获取一个Pt
        if (useToolUse == null) return null;

        if (useToolUse[StringTable.CachedText383()] is JsonObject wordJsonObject)
        {
            if (wordJsonObject[StringTable.CachedText322()] is JsonArray { Count: > 0 } jsonA)
            {
                var jj = jsonA[0]?.DeepClone();
                jsonA.RemoveAt(0);
                if (jsonA.Count == 0)
                    wordJsonObject.Remove(StringTable.CachedText322());
                if (wordJsonObject.Count <= 0)
                    useToolUse.Remove(StringTable.CachedText383());
                return jj;
            }
        }
        return null;
    }

    private static bool IsReverseStarupValue(JsonObject? useToolUse)
    {
        if (useToolUse?[StringTable.CachedText306()] is not JsonArray flags)
            return false;

        var found = false;
        foreach (var flag in flags)
        {
            var text = flag?.GetValue<string>();
            // Matches either flag case-insensitively, and both spellings are removed once one is
            // found.
            if (text != null && (text.Equals(StringTable.CachedString2215(), StringComparison.OrdinalIgnoreCase) || text.Equals(FlagTakeUtil.M("06"), StringComparison.OrdinalIgnoreCase)))
            {
                found = true;
                break;
            }
        }

        if (found)
        {
            SoftNcUtil.RemoveFlagFromArray(useToolUse!, StringTable.CachedString2215());
            SoftNcUtil.RemoveFlagFromArray(useToolUse!, FlagTakeUtil.M("06"));
        }
        return found;
    }
}
