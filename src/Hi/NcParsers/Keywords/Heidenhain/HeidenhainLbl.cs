/*
 * Keeps a label as plain text, so numeric and named labels share one field.
 */
namespace Hi.NcParsers.Keywords.Heidenhain;

/// <summary>
/// LBL nn / LBL name / LBL 0 共通型。
/// </summary>
public class HeidenhainLbl
{
    public string Name { get; set; }
}
