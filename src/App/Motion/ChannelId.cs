/*
 * Eight named integer values, 0 through 7, with no gaps.
 */
namespace App.Motion
{
	internal enum ChannelId
	{
		Channel0 = 0,
		Channel1 = 1,
		Channel2 = 2,
		Channel3 = 3,
		Channel4 = 4,
		Channel5 = 5,
		Channel6 = 6,
		Channel7 = 7
	}
}
