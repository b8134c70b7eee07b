/*
 * Three shape labels, FormAlpha being the zero default.
 */
namespace App.Motion
{
	internal enum ToolShape
	{
		FormAlpha,
		FormBeta,
		FormGamma
	}
}
