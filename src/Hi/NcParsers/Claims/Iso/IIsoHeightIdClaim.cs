/*
 * Declares the settable height offset ID, HId, that ISO height claims expose.
 */
namespace Hi.NcParsers.Claims.Iso
{
    [Obsolete]
    public interface IIsoHeightIdClaim : IClaim
    {
        /// <summary>
        /// 刃物番号で指定する高さオフセットのIDを表します。<br/>
        /// NaNの場合、高さオフセットは未指定を意味します。
        /// </summary>
        double HId { get; set; }
    }
}
