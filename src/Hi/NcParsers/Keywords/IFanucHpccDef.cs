/*
 * Declares a settable term, an enabled flag and an optional function code.
 */
namespace Hi.NcParsers.Keywords
{
    public interface IFanucHpccDef
    {
        string Term { get; set; }
        bool IsEnabled { get; set; }
        int? FunctionCode { get; set; }
    }
}
