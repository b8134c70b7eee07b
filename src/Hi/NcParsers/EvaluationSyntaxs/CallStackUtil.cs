using System.Text.Json.Nodes;
using App.Localization;

namespace Hi.NcParsers.EvaluationSyntaxs;

/// <summary>
/// 提供呼叫堆疊節點的純函式輔助工具。
/// 僅負責節點建構邏輯，不涉及執行緒、副作用或環境相依性。
/// </summary>
public static class CallStackUtil
{
    /// <summary>Key of the scope object that holds the call stack.</summary>
    public static string CallStackKey => StringTable.ScopeKey();

    /// <summary>Key of the frame array inside the scope object.</summary>
    public static string FramesKey => StringTable.CallStackKey();

    /// <summary>Program token of the entry (main) program.</summary>
    public const string EntryProgram = nameof(EntryProgram);

    /// <summary>
    /// 建立新的呼叫堆疊——以 <paramref name="hostJson"/> 既有堆疊的深拷貝為基礎，
    /// 將 <paramref name="callerFilePath"/>（建立方檔名）append 至尾端。
    /// <paramref name="hostJson"/> 本身不被 mutate。
    /// </summary>
    public static JsonObject BuildPushedCallStack(JsonObject hostJson, string callerFilePath)
    {
        var current = hostJson?[StringTable.ScopeKey()] as JsonObject;
        var stack = current?[StringTable.CallStackKey()] as JsonArray;

        JsonArray newStack = stack != null
            ? (JsonArray)stack.DeepClone()
            : new JsonArray();

        newStack.Add(new JsonObject
        {
            [StringTable.CallerFilePathKey()] = callerFilePath
        });

        return new JsonObject
        {
            [StringTable.CallStackKey()] = newStack
        };
    }

    /// <summary>
    /// 建立從 <paramref name="hostJson"/> 呈現出堆疊移除尾端一項之結果。
    /// 若無現成堆疊或空堆疊時回 null。<paramref name="hostJson"/> 本身不被 mutate。
    /// </summary>
    public static JsonObject BuildPoppedCallStack(JsonObject hostJson)
    {
        var current = hostJson?[StringTable.ScopeKey()] as JsonObject;
        var stack = current?[StringTable.CallStackKey()] as JsonArray;
        if (stack == null || stack.Count == 0)
        {
            return null;
        }

        JsonArray newStack = (JsonArray)stack.DeepClone();
        newStack.RemoveAt(newStack.Count - 1);
        return new JsonObject
        {
            [StringTable.CallStackKey()] = newStack
        };
    }

    /// <summary>
    /// 取得堆疊頂端一項的建立方檔名。無堆疊時回 null。
    /// </summary>
    public static string GetTopCallerFilePath(JsonObject hostJson)
    {
        var current = hostJson?[StringTable.ScopeKey()] as JsonObject;
        var stack = current?[StringTable.CallStackKey()] as JsonArray;
        if (stack == null || stack.Count == 0)
        {
            return null;
        }

        var top = stack[stack.Count - 1] as JsonObject;
        return top?[StringTable.CallerFilePathKey()]?.GetValue<string>();
    }
}
