/*
 * A single accessor that returns an IColorGuide.
 */
namespace Hi.Coloring
{
	public interface IGetColorGuide
	{
		IColorGuide GetColorGuide();
	}
}
