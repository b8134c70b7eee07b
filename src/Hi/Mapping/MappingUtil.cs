/*
 * Looks up a row's simulated-time cell by trying candidate column keys in order, and counts day
 * rollovers when time-of-day values wrap past midnight. The constants are shared column names and
 * prefixes.
 */
using App.Localization;
using App.Motion;

namespace Hi.Mapping;

public static class MappingUtil
{
	public const string		FileNoTag				= "FileNo";
	public const string		LineNoTag				= "LineNo";
	public const string		TimeTag					= "Time";
	public const string		ActualTimeTag			= "ActualTime";
	public const string		ActualTimecodeTag		= "ActualTimecode";
	public const string		ActualDateTimeTag		= "ActualDateTime";
	public const string		SimTimeTag				= "EndTimecode";
	public const string		SimTimeTagLegacy		= "AccumulatedTime";   
	public const string		LineBeginCsScriptTag	= "LineBeginCsScript";
	public const string		LineEndCsScriptTag		= "LineEndCsScript";
	public const string		ToolIdTag				= "ToolId";
	public const string		SpindleSpeedTag_rpm		= "SpindleSpeed_rpm";
	public const string		SpindleDirectionTag		= "Spd.Dir.";
	public const string		FeedrateTag_mmdmin		= "Feedrate_mmdmin";
	public const string		DurationTag				= "StepDuration";
	public const string		CoolantTag				= "Coolant";
	public const string		MachineCoordinatePrefix	= "MC.";
	public const string		CutterLocationPrefix	= "CL.";

	public const string		ToolForcePrefix			= "Tool.F";
	public const string		WorkpieceForcePrefix	= "Workpiece.F";
	public const string		HolderMomentPrefix		= "Holder.M";
	/// <summary>
	/// The default candidates are the two StringTable keys, tried in that order.
	/// </summary>
	public static string? GetSimTimeCell(IReadOnlyDictionary<string, string> row)
		=> GetSimTimeCell(row, new ArraySequence<string>(new string[] { StringTable.GetString1330(), StringTable.GetString1331() }));
	public static string? GetSimTimeCell(IReadOnlyDictionary<string, string> row, IReadOnlyList<string> simTimeTags)
	{
		foreach (var tag in simTimeTags)
		{
			// The first key present wins, even when its value is null; null also results when no
			// key is present.
			if (row.TryGetValue(tag, out var cell))
			{
				return cell?.Replace(StringTable.CachedText203(), StringTable.CachedText17());
			}
		}

		return null;
	}
	internal static bool A(TimeSpan d) => IsWithinOneDay(d);
	internal static int A(TimeSpan overlapTime, TimeSpan d, int dayCounter) => CountRolloverWithinMinute(overlapTime, d, dayCounter);
	internal static readonly TimeSpan MaxRolloverWindow = TimeSpan.FromMinutes(1);

	/// <summary>
	/// Half-open range: zero is included, 24 hours is excluded.
	/// </summary>
	internal static bool IsWithinOneDay(TimeSpan d) => 
	d >= TimeSpan.Zero && d < TimeSpan.FromDays(1);

	/// <summary>
	/// Counts a rollover only when d leads overlapTime by a day less at most one minute: 00:00:30
	/// against 23:59:50 gives -23:59:20, plus a day is 40 seconds, so the counter rises.
	/// </summary>
	internal static int CountRolloverWithinMinute(TimeSpan overlapTime, TimeSpan d, int dayCounter) =>
		(overlapTime - d) is { } overlapCount && overlapCount < TimeSpan.Zero && 
															 overlapCount + TimeSpan.FromDays(1) <= MaxRolloverWindow
		? dayCounter + 1
		: dayCounter;
}
