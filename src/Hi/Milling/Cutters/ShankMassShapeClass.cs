/*
 * Eight classes: Estimated is 0, followed by seven Custom variants numbered 1 through 7.
 */
namespace Hi.Milling.Cutters
{
	public enum ShankMassShapeClass
	{
		Estimated,
		CustomInRange,
		CustomBelowRange,
		CustomAboveRange,
		CustomNotJudged,
		CustomOnInsertCutter,
		CustomWithoutNodeList,
		CustomMaterialNotGiven
	}
}
