/*
 * A single method that returns the flute count as an int.
 */
namespace Hi.Milling.FluteContours
{
	public interface IGetFluteNum
	{
		int GetFluteNum();
	}
}
