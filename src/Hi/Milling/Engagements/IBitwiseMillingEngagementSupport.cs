/*
 * A read-write BitwiseMillingEngagement slot on the implementing object.
 */
namespace Hi.Milling.Engagements
{
	public interface IBitwiseMillingEngagementSupport
	{
		BitwiseMillingEngagement BitwiseMillingEngagement { get; set; }
	}
}
