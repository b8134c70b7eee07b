namespace Hi.Milling.FluteContours
{
	/// <summary>A cutting edge along the side of a cutter.</summary>
	public interface ISideContour : IWorkingContour
	{
	}
}
