/*
 * Moves a fixed set of numeric words from a JSON machine state into an argument object stored
 * under the active function's name. Later motion code reads start position, feedrate and dwell
 * values from that object. ProcessCycleFeed is the entry point: it first looks for an anchor
 * function that already holds accumulated arguments, then handles reset edges, and otherwise reads
 * the function from the previous piece and calls Migrate. ApplyCycleFeed folds an accumulated
 * object back into machine state when a program-end edge ends it. A weak table records argument
 * objects passed to MarkCycleTouched, and ApplyDwellDelay reads it to decide whether a feedrate
 * counts as stated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;

namespace App.Motion;

internal static partial class CycleFeedProcessor
{
	internal const string CycleFeedName = "CycleFeed";

	internal static
		(string functionName, JsonObject argumentObject, HashSet<string>? explicitKeys)? ProcessCycleFeed(
			JsonObject machineState,
			LazyLinkedListNode<SyntaxPiece> start,
			string[] anchorFunctions,
			List<INcDependency> dependencies,
			NcDiagnosticProgress? progress,
			bool isResetEdge,
			out bool matchedViaProgramEnd)
	{
		// Set up front so that every return leaves it false except the two program-end branches.
		matchedViaProgramEnd = false;

		// Only the first anchor, in array order, that has an object in machine state counts; later
		// anchors are ignored.
		var hasAnchor = FindFirstCycleBlock(machineState, anchorFunctions);

		// On a program-end reset edge, the accumulated object is flushed into machine state
		// instead of being returned, so the caller sees null together with matchedViaProgramEnd
		// true.
		if (hasAnchor is not null && isResetEdge && IsCycleFeedProgramEndEdge(machineState))
		{
			ApplyCycleFeed(
				machineState,
				start.Value.JsonObject,
				hasAnchor.Value.FunctionName,
				hasAnchor.Value.ArgumentObject,
				start.Value,
				progress);

			matchedViaProgramEnd = true;
			return null;
		}

		if (hasAnchor is not null)
		{
			// Every key already in the accumulated object is reported as explicit, whereas Migrate
			// marks only the keys it read from machine state.
			var explicitKeys = new HashSet<string>(
				hasAnchor.Value.ArgumentObject.Select(kv => kv.Key));

			return (
				hasAnchor.Value.FunctionName,
				hasAnchor.Value.ArgumentObject,
				explicitKeys);
		}

		// When SoftNcUtil.HasFlagInArray finds CachedText506 in machine state, nothing is
		// migrated; InitCycleState writes the same value as a function name, and
		// TryGetFunctionArguments rejects it.
		if (SoftNcUtil.HasFlagInArray(
				machineState,
				StringTable.CachedText506()))
		{
			return null;
		}

		if (ProgramEndSyntax.IsResetEdge(start))
		{
			return null;
		}

		// This branch runs only when the isResetEdge parameter is true while
		// ProgramEndSyntax.IsResetEdge(start) was false above.
		if (isResetEdge && IsCycleFeedProgramEndEdge(machineState))
		{
			matchedViaProgramEnd = true;
			return null;
		}

		var functionArguments = TryGetFunctionArguments(start, anchorFunctions);

		if (functionArguments is null)
		{
			return null;
		}

		var functionName = functionArguments[StringTable.CachedText447()]?.GetValue<string>();
		var argumentObject = functionArguments[StringTable.CachedText211()]?.AsObject();

		// Both the name and the argument object must be present; if either is missing, the method
		// returns null and machine state is left unchanged.
		if (functionName is null || argumentObject is null)
		{
			return null;
		}

		// This CachedText446 double from the block's CachedText217 object can replace the
		// CachedText321 argument inside Migrate.
		var placeObject = start.Value.JsonObject[StringTable.CachedText217()] as JsonObject;
		double? nextMachineState = placeObject is null
			? null
			: SoftNcUtil.GetMachineStateDouble(placeObject, StringTable.CachedText446());

		var migratedArguments = Migrate(
			argumentObject,
			machineState,
			start.Value.JsonObject[StringTable.CachedText507()] as JsonObject,
			functionName,
			DwellWordConfig.Find(dependencies),
			nextMachineState,
			start.Value,
			progress,
			out var explicitKeys_);

		// Storing the result under the function name lets FindFirstCycleBlock find it on the next
		// block, which then takes the accumulated branch.
		machineState[functionName] = migratedArguments;

		return (functionName, migratedArguments, explicitKeys_);
	}

	/// <summary>
	/// Merges a finished argument object into machine state and appends its function name to the
	/// CachedText306 array. Both merges keep existing keys, so values already in the target win
	/// over the cycle's values.
	/// </summary>
	private static void ApplyCycleFeed(
		JsonObject machineState,
		JsonObject currentFeedrateObject,
		string cycleFunction,
		JsonObject migrated,
		ISentenceCarrier carrier,
		NcDiagnosticProgress? progress)
	{
		// Pending words nested under the cycle name are lifted one level up into the pending
		// object without overwriting. For example, if pending already holds a key, the nested
		// value for that key is dropped.
		if (currentFeedrateObject[StringTable.CachedText507()] is JsonObject pendingWords &&
		    pendingWords[cycleFunction] is JsonObject cyclePending)
		{
			pendingWords.Remove(cycleFunction);

			// ToList snapshots the pairs because each node must be removed from its parent before
			// System.Text.Json lets it join another JsonObject.
			foreach (var (key, value) in cyclePending.ToList())
			{
				cyclePending.Remove(key);

				if (!pendingWords.ContainsKey(key))
				{
					pendingWords[key] = value;
				}
			}
		}

		var value0 = SoftNcUtil.GetParsedDouble(
			migrated,
			StringTable.CachedText321(),
			carrier,
			progress);

		// A CachedText321 value is applied as a stated feedrate, using the numerator name from the
		// block's CachedText217 object or CachedText508 if there is none. The key is then removed,
		// so the merge below does not copy it into machine state.
		if (value0.HasValue)
		{
			var numerator = currentFeedrateObject[StringTable.CachedText217()]?.AsObject()?[StringTable.CachedText447()]?
				.GetValue<string>() ?? StringTable.CachedText508();

			ApplyFeedrate(
				currentFeedrateObject,
				value0.Value,
				numerator,
				true);

			migrated.Remove(StringTable.CachedText321());
		}

		machineState.Remove(cycleFunction);

		foreach (var (key, value) in migrated.ToList())
		{
			migrated.Remove(key);

			if (!machineState.ContainsKey(key))
			{
				machineState[key] = value;
			}
		}

		// The array is created on first use, and each flush appends one name to it.
		if (machineState[StringTable.CachedText306()] is not JsonArray additionalFunctionNames)
		{
			machineState[StringTable.CachedText306()] =
				additionalFunctionNames = new JsonArray();
		}

		additionalFunctionNames.Add(cycleFunction);
	}

	/// <summary>
	/// Returns the live node from machine state, so changes made by callers land in machine state.
	/// </summary>
	internal static (string FunctionName, JsonObject ArgumentObject)? FindFirstCycleBlock(
		JsonObject machineState,
		string[] anchorFunctions)
	{
		foreach (var candidateFunctionName in anchorFunctions)
		{
			if (!(machineState[candidateFunctionName] is JsonObject accumulatedObject))
			{
				continue;
			}

			return (candidateFunctionName, accumulatedObject);
		}

		return null;
	}

	/// <summary>
	/// Reads the function object that SetCycleState writes under CachedText509 on the previous
	/// piece. Returns null when there is no previous piece, no name, the CachedText506 name that
	/// InitCycleState writes, or a name outside anchorFunctions.
	/// </summary>
	private static JsonObject? TryGetFunctionArguments(
		LazyLinkedListNode<SyntaxPiece> start,
		string[] anchorFunctions)
	{
		var function = start.Previous?.Value.JsonObject[StringTable.CachedText509()]?.AsObject();

		if (function is null)
		{
			return null;
		}

		var functionName = function[StringTable.CachedText447()]?.GetValue<string>();

		if (functionName is null)
		{
			return null;
		}

		if (functionName == StringTable.CachedText506())
		{
			return null;
		}

		if (!anchorFunctions.Contains(functionName))
		{
			return null;
		}

		return function;
	}

	/// <summary>
	/// True only on a reset edge where the previous piece has an active name or a CachedText515
	/// mode flag; SetCycleFlag writes that flag without any name.
	/// </summary>
	internal static bool IsResetEdgeWithCycle(LazyLinkedListNode<SyntaxPiece> start)
	{
		return ProgramEndSyntax.IsResetEdge(start) &&
		       (IsPreviousCycleActive(start) || ReadPreviousModeFlag(start) is not null);
	}

	internal static bool IsPreviousCycleActive(LazyLinkedListNode<SyntaxPiece> start)
	{
		var functionName = start.Previous?.Value.JsonObject[StringTable.CachedText509()]?.AsObject()?
			[StringTable.CachedText447()]?.GetValue<string>();

		// Any name other than CachedText506 counts as active, even one that is not in an anchor
		// list.
		return functionName is not null && functionName != StringTable.CachedText506();
	}

	/// <summary>
	/// Builds a fresh object from CycleKeys, preferring the machine-state value over the old
	/// argument for each key. Every CycleKeys entry is removed from machine state, present or not,
	/// and only keys found there go into explicitKeys.
	/// </summary>
	private static JsonObject Migrate(
		JsonObject arguments,
		JsonObject source,
		JsonObject? currentFeedrateObject,
		string functionName,
		DwellWordConfig? rules,
		double? machineStateMultExec,
		ISentenceCarrier carrier,
		NcDiagnosticProgress? progress,
		out HashSet<string> explicitKeys)
	{
		var result = new JsonObject();
		explicitKeys = [];

		foreach (var key in CycleKeys)
		{
			var value = SoftNcUtil.GetParsedDouble(source, key, carrier, progress);

			// A CachedText316 value whose pending raw form is decimal text is converted with the
			// dwell rule, defaulting to Seconds when no DwellWordConfig exists. A refused
			// conversion is reported and the value becomes 0.
			if (key == StringTable.CachedText316() && value.HasValue)
			{
				if (TryGetTemporalRawDecimal(currentFeedrateObject?[key], out var raw))
				{
					var ms = DwellWordConfig.DecimalPointToMilliseconds(
						rules?.CycleDecimalPointP ?? DecimalPointDwellRule.Seconds,
						value.Value);

					if (ms.HasValue)
					{
						value = ms;
					}
					else
					{
						DwellWordConfig.ReportRefused(
							progress,
							carrier,
							rules,
							functionName,
							key,
							raw);

						value = 0;
					}
				}
			}

			var argumentValue = SoftNcUtil.GetParsedDouble(arguments, key, carrier, progress);
			double? resolved = value ?? argumentValue;

			// The block's CachedText446 value wins only when machine state has no CachedText321
			// value but the old arguments do. For example, argument 2 with no state value and
			// block 5 gives 5, while a state value of 3 gives 3.
			if (key == StringTable.CachedText321() &&
				value is null &&
				argumentValue is not null &&
				machineStateMultExec is not null)
			{
				resolved = machineStateMultExec;
			}

			// When neither source has the key, it is left out of the result rather than written as
			// null.
			if (resolved is not null)
			{
				result[key] = resolved.Value;
			}

			if (value is not null)
			{
				explicitKeys.Add(key);
			}

			source.Remove(key);
		}

		return result;
	}

	/// <summary>
	/// Accepts only a string JSON value that contains a dot and parses as an invariant-culture
	/// float. For example, "1.5" passes with raw "1.5", while the number 1.5 or the string "15"
	/// fail.
	/// </summary>
	private static bool TryGetTemporalRawDecimal(JsonNode? node, out string raw)
	{
		raw = null!;

		if (node is not JsonValue value)
		{
			return false;
		}

		if (!value.TryGetValue<string>(out var text))
		{
			return false;
		}

		if (!text.Contains('.'))
		{
			return false;
		}

		if (!double.TryParse(
				text.Trim(),
				System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture,
				out _))
		{
			return false;
		}

		raw = text.Trim();
		return true;
	}

	internal static
		(
		double startX,
		double startY,
		double startZ,
		double startR) ResolveCyclePosition(
			JsonObject cycleObject,
			vec3d_t vertex,
			double? openX,
			double? openY,
			double openZ,
			double openR,
			HashSet<string>? explicitKeys)
	{
		// When explicitKeys is null, every key counts as a carrier value.
		bool IsCarrierValue(string key)
		{
			return explicitKeys?.Contains(key) ?? true;
		}

		var traverseMode = cycleObject[StringTable.CachedText510()]?.AsObject()?[StringTable.CachedText447()]?.GetValue<string>();

		// In the CachedText511 mode, an offset is added to the vertex when its key counts as a
		// carrier value and is taken as given otherwise.
		if (traverseMode == StringTable.CachedText511())
		{
			var startX = openX is null
				? vertex.X
				: IsCarrierValue(StringTable.CachedText152())
					? vertex.X + openX.Value
					: openX.Value;

			var startY = openY is null
				? vertex.Y
				: IsCarrierValue(StringTable.CachedText153())
					? vertex.Y + openY.Value
					: openY.Value;

			// For example, with vertex Z 10, openR 2, openZ -5 and every key a carrier value, R
			// becomes 12 and the Z slot becomes 12 + -5 = 7.
			var startZ = vertex.Z;
			var startR = IsCarrierValue(StringTable.CachedText333()) ? startZ + openR : openR;
			var startRadius = IsCarrierValue(StringTable.CachedText154()) ? startR + openZ : openZ;

			return (startX, startY, startRadius, startR);
		}

		// In any other mode, a missing X or Y falls back to the vertex, and Z and R are returned
		// as passed in.
		return (openX ?? vertex.X, openY ?? vertex.Y, openZ, openR);
	}

	/// <summary>
	/// Applies CachedText321 as feedrate, then, if a CachedText512 value exists, applies it as an
	/// unstated feedrate to compute the returned rate. Without CachedText512, the rate is resolved
	/// after the first step.
	/// </summary>
	internal static double ApplyDwellDelay(
		JsonObject cycleObject,
		JsonObject blockObject,
		ISentenceCarrier carrier,
		NcDiagnosticProgress? progress)
	{
		var secondaryValue = SoftNcUtil.GetParsedDouble(
			cycleObject,
			StringTable.CachedText512(),
			carrier,
			progress);

		var value0 = SoftNcUtil.GetParsedDouble(
			cycleObject,
			StringTable.CachedText321(),
			carrier,
			progress);

		if (value0 is not null)
		{
			var stateNumerator = blockObject[StringTable.CachedText217()]?.AsObject()?[StringTable.CachedText447()]?
				.GetValue<string>() ?? StringTable.CachedText508();

			// The weak table matches by reference, so only the exact object passed to
			// MarkCycleTouched counts.
			var isStated = TouchedCycles.TryGetValue(cycleObject, out _) ||
			               Feedrate.IsStatedOn(blockObject);

			ApplyFeedrate(
				blockObject,
				value0.Value,
				stateNumerator,
				isStated);
		}

		if (secondaryValue is not null)
		{
			// A deep clone is saved so that the block's original CachedText217 node is put back
			// after the temporary feedrate, or the key is removed when there was none.
			var savedPlace = blockObject[StringTable.CachedText217()]?.DeepClone();
			var numerator = savedPlace?.AsObject()?[StringTable.CachedText447()]?
				.GetValue<string>() ?? StringTable.CachedText508();

			ApplyFeedrate(blockObject, secondaryValue.Value, numerator, false);

			var feedrateMmds = RapidMotionMath.ResolveFeedrateMmds(blockObject, carrier, progress);

			if (savedPlace is not null)
			{
				blockObject[StringTable.CachedText217()] = savedPlace;
				return feedrateMmds;
			}

			blockObject.Remove(StringTable.CachedText217());
			return feedrateMmds;
		}

		return RapidMotionMath.ResolveFeedrateMmds(blockObject, carrier, progress);
	}

	/// <summary>
	/// Treats the CachedText316 value as milliseconds, matching the conversion in Migrate; for
	/// example, 1500 gives 1.5, and a missing value gives 0.
	/// </summary>
	internal static double GetDwellSeconds(
		JsonObject cycleObject,
		ISentenceCarrier carrier,
		NcDiagnosticProgress? progress)
	{
		var dwell = SoftNcUtil.GetParsedDouble(cycleObject, StringTable.CachedText316(), carrier, progress);

		return dwell.GetValueOrDefault() / 1000;
	}

	private static void ApplyFeedrate(JsonObject blockObject, double value, string numerator, bool isStated)
	{
		FeedrateSyntax.ApplyFromCycle(blockObject, value, numerator, isStated);
	}

	/// <summary>
	/// A weak table does not keep the object alive, and a replacement argument object starts
	/// unmarked.
	/// </summary>
	internal static void MarkCycleTouched(JsonObject? cycleObject)
	{
		if (cycleObject is not null)
		{
			TouchedCycles.AddOrUpdate(cycleObject, null);
		}
	}

	internal static string GetCycleModeName(JsonObject machineState, LazyLinkedListNode<SyntaxPiece> accumulationStart)
	{
		// Machine-state flags come first, then the previous piece's mode flag, which is skipped on
		// reset edges, then CachedText513.
		return FindCycleFlag(machineState) ??
		       GetAbsoluteIncrementalModeFlag(accumulationStart) ??
		       StringTable.CachedText513();
	}

	internal static string? FindCycleFlag(JsonObject machineState)
	{
		// CachedText513 is checked first, so it wins when both flags are present.
		if (SoftNcUtil.HasFlagInArray(machineState, StringTable.CachedText513()))
		{
			return StringTable.CachedText513();
		}

		if (SoftNcUtil.HasFlagInArray(machineState, StringTable.CachedText514()))
		{
			return StringTable.CachedText514();
		}

		return null;
	}

	private static string? ReadPreviousModeFlag(LazyLinkedListNode<SyntaxPiece> start)
	{
		return start.Previous?.Value.JsonObject[StringTable.CachedText509()]?.AsObject()?[StringTable.CachedText515()]?
			.GetValue<string>();
	}

	private static string? GetAbsoluteIncrementalModeFlag(LazyLinkedListNode<SyntaxPiece> start)
	{
		return ProgramEndSyntax.IsResetEdge(start)
			? null
			: ReadPreviousModeFlag(start);
	}

	/// <summary>
	/// Yields CachedText514 only when the previous piece carries that flag and start is not a reset
	/// edge.
	/// </summary>
	internal static string? GetCycleMarker(LazyLinkedListNode<SyntaxPiece> start)
	{
		return GetAbsoluteIncrementalModeFlag(start) == StringTable.CachedText514()
			? StringTable.CachedText514()
			: null;
	}

	/// <summary>
	/// Removes the argument object, both mode flags and a flag named after the function, then
	/// prunes the empty entries left in functionObject.
	/// </summary>
	internal static void ClearCycleFlags(JsonObject machineState, JsonObject functionObject, string cycleFunction)
	{
		machineState.Remove(cycleFunction);

		SoftNcUtil.RemoveFlagFromArray(machineState, StringTable.CachedText513());
		SoftNcUtil.RemoveFlagFromArray(machineState, StringTable.CachedText514());
		SoftNcUtil.RemoveFlagFromArray(machineState, cycleFunction);

		SoftNcUtil.PruneEmptyEntries(functionObject);
	}

	internal static string GetCycleModeOrDefault(JsonObject machineState)
	{
		return machineState[StringTable.CachedText509()]?.AsObject()?[StringTable.CachedText515()]?.GetValue<string>() ??
		       StringTable.CachedText513();
	}

	/// <summary>
	/// Each setter replaces the whole CachedText509 object, so any field it does not write is
	/// dropped.
	/// </summary>
	internal static void SetCycleState(JsonObject machineState, string defaultFunction, string modeFlag, JsonObject arguments)
	{
		machineState[StringTable.CachedText509()] = new JsonObject
		{
			[StringTable.CachedText447()] = defaultFunction,
			[StringTable.CachedText515()] = modeFlag,
			[StringTable.CachedText211()] = arguments
		};
	}

	internal static void InitCycleState(JsonObject machineState, string? accumulatedModeFlag = null)
	{
		var functionObject = new JsonObject
		{
			[StringTable.CachedText447()] = StringTable.CachedText506()
		};

		if (accumulatedModeFlag is not null)
		{
			functionObject[StringTable.CachedText515()] = accumulatedModeFlag;
		}

		machineState[StringTable.CachedText509()] = functionObject;
	}

	/// <summary>
	/// Writes only a mode flag and no name; IsPreviousCycleActive reads this as inactive, while
	/// ReadPreviousModeFlag still finds the flag.
	/// </summary>
	internal static void SetCycleFlag(JsonObject machineState, string modeFlag)
	{
		machineState[StringTable.CachedText509()] = new JsonObject
		{
			[StringTable.CachedText515()] = modeFlag
		};
	}

	/// <summary>
	/// Migrate handles these keys one at a time, each independently of the others.
	/// </summary>
	private static readonly string[] CycleKeys =
	[
		StringTable.CachedText152(),
		StringTable.CachedText153(),
		StringTable.CachedText154(),
		StringTable.CachedText333(),
		StringTable.CachedText332(),
		StringTable.CachedText321(),
		StringTable.CachedText316(),
		StringTable.CachedText331(),
		StringTable.CachedText512()
	];

	private static readonly string[] CycleStateKeys =
	[
		StringTable.CachedText516(),
		StringTable.CachedText517(),
		StringTable.CachedText518(),
		StringTable.CachedText519()
	];

	private static readonly ConditionalWeakTable<JsonObject, object?> TouchedCycles = new();
}
