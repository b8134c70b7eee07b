/*
 * Exposes a settable IColorGuide so callers can replace the guide.
 */
namespace Hi.Coloring
{
	public interface IColorGuideProperty
	{
		IColorGuide ColorGuide { get; set; }
	}
}
