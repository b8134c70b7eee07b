using System.Text.Json.Nodes;
using App.Localization;
using Hi.NcParsers;

namespace App.Motion;

internal static partial class CycleFeedProcessor
{
	/// <summary>
	/// Whether the block gives a group 01 motion code (G00, G01, G02, G03), which ends a modal canned
	/// cycle where group 01 cancels the cycle.
	/// </summary>
	internal static bool IsCycleFeedProgramEndEdge(JsonObject machineState)
		=> machineState is not null &&
		   (SoftNcUtil.HasFlagInArray(machineState, StringTable.GetString516()) ||
		    SoftNcUtil.HasFlagInArray(machineState, StringTable.GetString517()) ||
		    SoftNcUtil.HasFlagInArray(machineState, StringTable.ClockwiseCode()) ||
		    SoftNcUtil.HasFlagInArray(machineState, StringTable.CounterClockwiseCode()));
}
