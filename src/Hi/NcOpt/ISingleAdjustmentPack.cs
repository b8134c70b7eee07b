/*
 * An INcOptPiecePack that holds one settable StepAdjustment.
 */
namespace Hi.NcOpt
{
	public interface ISingleAdjustmentPack : INcOptPiecePack
	{
		StepAdjustment StepAdjustment { get; set; }
	}
}
