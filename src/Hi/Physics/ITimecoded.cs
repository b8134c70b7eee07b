namespace Hi.Physics;

/// <summary>An item placed on a timeline.</summary>
public interface ITimecoded
{
	/// <summary>Time from the timeline's anchor.</summary>
	TimeSpan Timecode { get; }
}
