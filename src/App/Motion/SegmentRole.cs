/*
 * Three roles with implicit values 0, 1 and 2.
 */
namespace App.Motion
{
	internal enum SegmentRole
	{
		Primary,
		Secondary,
		Tertiary
	}
}
