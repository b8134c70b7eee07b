/*
 * A single getter that returns a LayerMillingEngagement.
 */
namespace Hi.Milling.Engagements
{
	public interface IGetLayerMillingEngagement
	{
		LayerMillingEngagement GetLayerMillingEngagement();
	}
}
