/*
 * Decides which CSV columns become step variables. Split sorts header names into kept and skipped
 * using the catalog's built-in and retired keys, and Describe summarizes the skipped ones for a
 * message. Register runs after the values are written: it adds each kept name the host lacks and
 * then notifies the host.
 */
using Hi.MachiningSteps;

namespace Hi.Mapping;

/// <summary>
/// 単体CSVマップで列名をステップ変数として登録する際の整理を行う。
/// </summary>
public static class MappedStepColumns
{
    /// <summary>値の有効数字。</summary>
    public const string FormatString = "G4";

    /// <summary>
    /// 列名が組み込みキーまたは廃止済みキーで、単体CSVマップでの登録を見送るべきかを判定する。
    /// </summary>
    public static bool IsSkipped(string title)
    {
        // The retired-key lookup is guarded against null; a null title reaches only the built-in
        // check.
        return StepPresentCatalog.IsBuiltInKey(title)
            || (title != null && StepPresentCatalog.RetiredKeys.Contains(title));
    }

    /// <summary>
    /// 列名を登録する列と見送る列に分ける。
    /// </summary>
    public static (List<string> Kept, List<string> Skipped) Split(IEnumerable<string> titles)
    {
        var kept = new List<string>();
        var skipped = new List<string>();
        // Both lists keep the input order, which the caller relies on to line up column names with
        // value positions.
        foreach (var title in titles)
        {
            (IsSkipped(title) ? skipped : kept).Add(title);
        }

        return (kept, skipped);
    }

    /// <summary>
    /// ステップ変数表にCSVの列を登録する。既に登録済みの変数には手を付けない
    /// (M(MC_JAX_ACTUAL ...)のように制御装置が登録した名前が同名で存在する場合を含む)。
    /// 列名はそのままステップ変数名とする。
    /// </summary>
    public static void Register(IStepPropertyAccessHost host, IEnumerable<string> kept)
    {
        if (host == null)
        {
            return;
        }

        var dic = host.StepPropertyAccessDictionary;
        foreach (var title in kept)
        {
            // Empty names and names the host already has are skipped, while the notification below
            // is sent even when nothing new is registered.
            if (!string.IsNullOrEmpty(title) && !dic.ContainsKey(title))
            {
                host.RegisterStepVariable(title, title, Hi.Common.Resources.R.pt_CsvNcStepGroup, Hi.Common.Resources.R.pt_CsvMapping, null);
            }
        }

        host.NotifyStepValuesWritten();
    }

    /// <summary>
    /// 見送った列名を先頭5件まで連結した文字列を作る。
    /// </summary>
    public static string Describe(IReadOnlyList<string> skipped)
    {
        // With seven names, the first five are joined with the separator resource and the suffix
        // resource is appended.
        return string.Join(Hi.Common.Resources.R.pt_CommaSeparator, skipped.Take(5))
            + (skipped.Count > 5 ? Hi.Common.Resources.R.pt_CsvContents_58 : "");
    }
}
