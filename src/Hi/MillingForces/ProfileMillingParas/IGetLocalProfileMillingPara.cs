/*
 * A single method that returns a LocalProfileMillingPara.
 */
namespace Hi.MillingForces.ProfileMillingParas
{
	public interface IGetLocalProfileMillingPara
	{
		LocalProfileMillingPara GetMillingPara();
	}
}
