/*
 * Describes one call: the target label, the subprogram name or file, a repeat count starting at 0,
 * and a Skipped flag starting false.
 */
namespace Hi.NcParsers.Keywords.Heidenhain;

/// <summary>
/// LBL CALL / LBL CALL nn / CYCL CALL lbl nn / LBL CALL fn の共通型。
/// </summary>
public class HeidenhainCall
{
    // 呼出先ラベル名
    public string Target { get; set; }

    // サブプロ名
    public string Name { get; set; }

    // 繰り返し回数
    public int Rep { get; set; } = 0;

    public string FileName { get; set; }

    public bool Skipped { get; set; } = false; // skip対応
}
