/*
 * Three text operations, None being the zero default.
 */
namespace Hi.NcOpt
{
	public enum NcOptFeedrateTextOp
	{
		None,
		Write,
		Delete
	}
}
