/*
 * One method that returns a TransformerLink and carries the SpecialName metadata flag.
 */
namespace App.Motion
{
	internal interface IValueSource
	{
		[System.Runtime.CompilerServices.SpecialName]
		TransformerLink GetValue();
	}
}
