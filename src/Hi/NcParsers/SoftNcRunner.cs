/*
 * Builds and configures a soft NC pipeline made of a segmenter, dependencies, initializers,
 * syntaxes and semantics. It also builds the synthetic first step that resumes a stopped program.
 * GetExecutableStep runs every initializer over one empty JSON object to seed a program.
 * BuildLastPreludeSyntaxPiece instead clones the state of the block where execution stopped. It
 * then overwrites that state with the facts in the ResumeRequest (spindle, coolant, axis
 * positions, tool, cutter location) so later syntaxes continue from the real machine state. Rotary
 * positions arrive in radians and are stored in the JSON in degrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Initializers;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using DrameLio.Xyzabc;
using Hi.Common.FileLines;
using System.Runtime.CompilerServices;
using Hi.MachiningProcs;
using TalvoVan;
using TalvoVan.Topo;
using Hi.Geom;
using ResumeRequest = Hi.MachiningProcs.NcRunnerSessionState.ResumeRequest;

namespace Hi.NcParsers;

/// <summary>
/// 软加工（Soft CNC）的管线实现：依次完成「分段→依赖/初始化→语法解析→语义」。
/// </summary>
public partial class SoftNcRunner : INcRunner, IMakeXmlSource
{
	public List<INcDependency> PipelineNcDependencyList { get; set; }

	/// <summary>
	/// Maps each pipeline dependency through OnSuppressed and drops the null results, so a
	/// dependency whose OnSuppressed returns null takes no part. A null pipeline list yields null,
	/// not an empty list, and callers must test for that.
	/// </summary>
	public List<INcDependency> GetEffectiveNcDependencyList()
	{
		var key = this.PipelineNcDependencyList;
		if (key == null)
		{
			return null;
		}

		return key.Select(u =>
				u.OnSuppressed())
			.Where(x => x != null
				).ToList();
	}

	public ISegmenter Segmenter { get; set; }

	public List<INcInitializer> NcInitializationList { get; set; }

	public List<INcSyntax> NcSyntaxList { get; set; }

	/// <summary>
	/// The semantics run in this list order, with the two script semantics bracketing the others,
	/// so reordering entries changes which semantic sees a block first.
	/// </summary>
	public List<INcSemantic> NcSemanticList { get; set; } =
	[
		new CsScriptBeginSemantic(),
		new SpindleSpeedSemantic(),
		new CoolantSemantic(),
		new McLinearMotionSemantic(),
		new McArcMotionSemantic(),
		new McPolarLinearMotionSemantic(),
		new McPolarArcMotionSemantic(),
		new ClLinearMcMotionSemantic(),
		new CompoundMotionSemantic(),
		new ToolChangeSemantic(),
		new StrokeLimitCheckSemantic(),
		new CsScriptEndSemantic(),
	];

	/// <summary>
	/// 按加工链登记轴：旋转轴登记为旋转类型并补默认快移速率，各轴缺省原点补 0；存在旋转轴时补入运动学依赖。
	/// </summary>
	public void ConfigureByMachiningChain(IMachiningChain chain)
	{
		if (chain == null)
		{
			return;
		}

		var mcCodes = chain.McCodes;
		var mcTransformers = chain.McTransformers;
		if (mcCodes == null || mcTransformers == null)
		{
			return;
		}

		// Axis and home settings are read from the effective list. The kinematics dependency at
		// the end is added to the raw pipeline list, which is non-null whenever an axis config was
		// found.
		var effectiveList = GetEffectiveNcDependencyList();
		var axisConfig = effectiveList?.OfType<IMachineAxisConfig>().FirstOrDefault();
		if (axisConfig == null)
		{
			return;
		}

		var homeConfig = effectiveList.OfType<IHomeMcConfig>().FirstOrDefault();
		bool hasRotary = false;
		// Codes and transformers are paired by index, and any surplus entries in the longer array
		// are ignored.
		int count = Math.Min(mcCodes.Length, mcTransformers.Length);
		for (int i = 0; i < count; i++)
		{
			var axisName = mcCodes[i];
			var transformer = mcTransformers[i];
			if (string.IsNullOrEmpty(axisName) || transformer == null)
			{
				continue;
			}

			bool isRotary = transformer is IDynamicRotation;
			axisConfig.SetAxis(axisName, isRotary ? AxisType.Rotary : AxisType.Linear);
			if (isRotary)
			{
				hasRotary = true;
				// A rapid rate of 36000 is written only when the controller table has none for
				// this rotary axis, so an explicit setting is never overwritten.
				if (axisConfig is ControllerParameterTableBase table && !table.HasRapidRate(axisName))
				{
					table.SetRotaryAxisRapidRate_degdmin(axisName, 36000d);
				}
			}

			// A missing home position becomes 0, and an existing one is kept.
			if (homeConfig != null && !homeConfig.GetHomePosition(axisName).HasValue)
			{
				homeConfig.SetHomePosition(axisName, 0d);
			}
		}

		// The check stops a second kinematics dependency being added when this method runs more
		// than once.
		if (hasRotary && !PipelineNcDependencyList.OfType<NcKinematicsDependency>().Any())
		{
			PipelineNcDependencyList.Add(new NcKinematicsDependency());
		}
	}

	/// <summary>XML 中版本号特性的名称。</summary>
	public const string ApiVersionAttributeName = nameof(ApiVersion);
	private static Version? apiVersion;

	private const string ProgramBoundarySyntaxName = "ProgramBoundarySyntax";

	/// <summary>
	/// Each initializer in list order writes into one fresh JSON object, so later initializers can
	/// overwrite earlier keys. A null list gives an empty state on an empty sentence.
	/// </summary>
	private static SyntaxPiece GetExecutableStep(List<INcInitializer> ncInitializationList
		, NcDiagnosticProgress progress, int lineNumber, List<INcDependency> ncDependencyList)
	{
		var jsonObject = new System.Text.Json.Nodes.JsonObject();
		if (ncInitializationList != null)
		{
			foreach (var ncInitialization in ncInitializationList)
			{
				ncInitialization.Initialize(jsonObject, ncDependencyList);
			}
		}

		return new SyntaxPiece(EmptySentence, jsonObject, lineNumber);
	}

	private static SyntaxPiece BuildLastPreludeSyntaxPiece(ResumeRequest resumeFrom,
		List<LazyLinkedList<SyntaxPiece>> syntaxPieceLists, int lineNumber,
		List<INcDependency> ncDependencyList)
	{
		// Searches backwards from the last piece of the final tape for the stopped piece, taking
		// at most 100000 steps. If the piece is not found, the resume falls back to the tape's
		// last piece.
		var lastTape = syntaxPieceLists[syntaxPieceLists.Count - 1];
		var targetNode = lastTape.Last;
		if (resumeFrom.StoppedPiece != null)
		{
			var walkNode = lastTape.Last;
			int buildGuard = 0;
			while (walkNode != null && walkNode.Value != resumeFrom.StoppedPiece
			                        && buildGuard++ < 100000)
			{
				walkNode = walkNode.Previous;
			}

			if (walkNode != null && walkNode.Value == resumeFrom.StoppedPiece)
			{
				targetNode = walkNode;
			}
		}

		JsonObject recordedEmphasis = null;
		// When the stop fell inside a block, resuming starts from the state before that block. The
		// stopped block's JSON is kept as the recorded target for the rotary-turn vote.
		if (resumeFrom.StoppedMidBlock && targetNode.Previous != null)
		{
			recordedEmphasis = targetNode.Value.JsonObject;
			targetNode = targetNode.Previous;
		}

		// The state is deep-cloned so the edits below never alter the pieces already on the tape.
		var startJson = (targetNode.Value.JsonObject.DeepClone()).AsObject();
		// The presence of an IJK system object selects the cutter-location style of resume. It
		// changes the tool-change stage, the tool state and the spindle stage below.
		bool isIj = startJson[NcKeyNames.IjkSystem] is JsonObject;

		startJson[NcKeyNames.ProgramBoundary] = new JsonObject
		{
			[NcKeyNames.ProgramOrInitialize] = NcValueNames.ResumeBegin
		};
		ProgramEndCleanSyntax.Wash(startJson);
		if (startJson[NcKeyNames.LocalCoordinate] is JsonObject)
		{
			IsoLocalCoordinateOffsetSyntax.ResetOffset(startJson);
		}

		startJson.Remove(NcKeyNames.ToolChangeState);
		startJson.Remove(NcKeyNames.ToolOffset);
		startJson[NcKeyNames.ToolChangeState] = new JsonObject
		{
			[NcKeyNames.Stage]=(isIj ? NcValueNames.Preparation : NcValueNames.InitialState),
			[NcKeyNames.AutomaticToolChange] = true
		};
		if (startJson[NcKeyNames.McAxes] is JsonObject prepAxes)
		{
			prepAxes[NcKeyNames.AxisIdentification] = NcValueNames.AbcXyz;
			prepAxes[NcKeyNames.ProgramOrInitialize] = NcValueNames.Initialize;
		}

		// One-shot words and modal code series from the stopped block are dropped so that the
		// resume step does not replay them.
		foreach (var key in new[]
		         {
			         NcKeyNames.GSeries, NcKeyNames.MSeries, NcKeyNames.HSeries,
			         NcKeyNames.Linear, NcKeyNames.Groove, NcKeyNames.GrooveSpecialValue, NcKeyNames.GrooveFValue,
			         NcKeyNames.Length, NcKeyNames.LengthSpecialValue,
			         NcKeyNames.SpindleSpeedSpecialValue
		         })
		{
			startJson.Remove(key);
		}

		// A non-finite or non-positive requested speed is stored as 0. For example, NaN or -50
		// becomes 0, while 1200 stays 1200.
		var freshSpindle = new JsonObject
		{
			[NcKeyNames.Speed] = (double.IsFinite(resumeFrom.SpindleSpeed_rpm) && resumeFrom.SpindleSpeed_rpm > 0d) ? resumeFrom.SpindleSpeed_rpm : 0d
		};
		if (resumeFrom.SpindleDirection != SpindleDirection.NotSet) freshSpindle[NcKeyNames.Direction] = resumeFrom.SpindleDirection.ToString();
		startJson[NcKeyNames.SpindleSpeed] = freshSpindle;
		// 冷却状态直接按恢复请求中的实际状态写入。
		if (resumeFrom.CoolantMode == CoolantMode.None)
		{
			startJson.Remove(NcKeyNames.Coolant);
		}
		else
		{
			// SpecialValue is false only for AllOff, and a None mode removes the coolant entry
			// instead.
			startJson[NcKeyNames.Coolant] = new JsonObject
			{
				[NcKeyNames.SpecialValue] = resumeFrom.CoolantMode != CoolantMode.AllOff,
				[NcKeyNames.Mode] = resumeFrom.CoolantMode.ToString()
			};
		}

		// The rotary angles are captured in radians before WriteMachineState overwrites them, so
		// the dynamic entries can be rebuilt from the recorded angles to the actual ones.
		// WriteWordTurnsVotes must also run first, because it compares the still-recorded machine
		// positions.
		vec3d_t recordedAbc = GetMachineStateVec3d(startJson);
		if (resumeFrom.McByAxis != null)
		{
			WriteWordTurnsVotes(startJson, recordedEmphasis, resumeFrom.McByAxis, ncDependencyList);
			WriteMachineState(startJson, resumeFrom.McByAxis);
		}

		if (TransformationUtil.HasChain(startJson))
		{
			var resumeMachineState = SoftNcUtil.GetMachineStateVec3d(startJson,
				NcKeyNames.McSystem);
			if (resumeMachineState.HasValue)
			{
				var resumePhysicalSpindle = resumeMachineState.GetValueOrDefault();
				if (!resumePhysicalSpindle.IsAllNaN)
				{
					if (resumeFrom.McByAxis != null
					    && TransformationUtil.HasDynamicEntry(startJson))
					{
						var resumeKinematics = ncDependencyList
							?.OfType<IMachineKinematics>()
							.FirstOrDefault();
						var currentAbc = new vec3d_t(
							GetMachineState(resumeFrom, NcKeyNames.A),
							GetMachineState(resumeFrom, NcKeyNames.B),
							GetMachineState(resumeFrom, NcKeyNames.C));
						var emphasisedAbc = startJson[NcKeyNames.Coordinate]
							?[NcKeyNames.AbcDegree]?.GetValue<double>() ?? 0d;
						TransformationUtil.RebuildDynamicEntriesAtAbc(startJson, currentAbc,
							recordedAbc, resumeKinematics, emphasisedAbc);
					}

					// The program position is recovered by applying the inverse of the composed
					// transform to the physical spindle position, so it agrees with the new
					// machine state.
					SoftNcUtil.SetVec3d(startJson, NcKeyNames.ProgramPosition,
						resumePhysicalSpindle * TransformationUtil.GetComposedTransform(
							startJson).GetInverse());
				}
			}
		}

		// The tool is stored by number unless the Siemens offset table maps the tool name in the
		// state to that same number. In that case the name is kept.
		var toolIdNode = (JsonNode)resumeFrom.EquippedToolId;
		if (resumeFrom.EquippedToolId > 0)
		{
			var previewToolNames = startJson[NcKeyNames.ToolState]?[NcKeyNames.Current] as JsonValue;
			if (previewToolNames != null && previewToolNames.TryGetValue<string>(out var previewToolName)
			    && (ncDependencyList?.OfType<SiemensToolOffsetTable>().FirstOrDefault()
			            ?.FindToolNumberByName(previewToolName)
			        ?? default) == resumeFrom.EquippedToolId)
			{
				toolIdNode = previewToolName;
			}
		}

		startJson[NcKeyNames.ToolState] = !isIj
			? new JsonObject
			{
				[NcKeyNames.Current] = toolIdNode,
				[NcKeyNames.Applied] = true,
				[NcKeyNames.ProgramOrInitialize] = NcValueNames.Resumed
			}
			: new JsonObject
			{
				[NcKeyNames.Current] = toolIdNode,
				[NcKeyNames.Applied] = false
			};
		// The spindle stage holds the tool number only in IJK mode with a positive tool id, and it
		// is removed otherwise.
		if (isIj && resumeFrom.EquippedToolId > 0)
		{
			startJson[NcKeyNames.SpindleStageState] =
				new JsonObject { [NcKeyNames.Current] = resumeFrom.EquippedToolId };
		}
		else
		{
			startJson.Remove(NcKeyNames.SpindleStageState);
		}

		if (isIj)
		{
			// The requested cutter point and axis direction overwrite the IJK sampling values so
			// the next cutter-location block starts from them.
			var programCl = resumeFrom.ProgramCl;
			if (programCl.HasValue)
			{
				var cl = programCl.GetValueOrDefault();
				var samplingPoint = startJson[NcKeyNames.IjkSystem].AsObject();
				samplingPoint[NcKeyNames.CutterX] = cl.Point.X;
				samplingPoint[NcKeyNames.CutterY] = cl.Point.Y;
				samplingPoint[NcKeyNames.CutterZ] = cl.Point.Z;
				samplingPoint[NcKeyNames.AxisUnitVectorX] = cl.Normal.X;
				samplingPoint[NcKeyNames.AxisUnitVectorY] = cl.Normal.Y;
				samplingPoint[NcKeyNames.AxisUnitVectorZ] = cl.Normal.Z;
			}
		}

		return new SyntaxPiece(EmptySentence, startJson, lineNumber);
	}

	/// <summary>
	/// 按停止句记录的旋转轴圈数，与恢复请求中的实际轴位置比对；位置在容差内的轴保留其圈数。
	/// </summary>
	private static void SettleWordTurnsToFacts(JsonObject samplingPoint, ResumeRequest resumeFrom,
		List<INcDependency> ncDependencyList)
	{
		var axisConfig = ncDependencyList?.OfType<IMachineAxisConfig>().FirstOrDefault();
		if (axisConfig == null)
		{
			return;
		}

		var strokes = ncDependencyList.OfType<IStrokeLimitConfig>().FirstOrDefault();
		var stoppedJson = resumeFrom.StoppedPiece?.JsonObject;
		var emphasized = stoppedJson?[NcKeyNames.AxisWordTurns] as JsonObject;
		if (emphasized == null)
		{
			return;
		}

		var mcStopped = stoppedJson[NcKeyNames.McSystem] as JsonObject;
		// A stop inside a block allows up to 180 degrees between the recorded and actual
		// positions, while a stop between blocks needs a match within 1e-6.
		var tolerance = resumeFrom.StoppedMidBlock ? 180.0 : 1e-6;
		JsonObject settledTurns = null;
		foreach (var entry in emphasized)
		{
			var axisName = entry.Key;
			if (entry.Value is not JsonValue turnsValue || !turnsValue.TryGetValue<int>(out var turns) || turns == 0
			    || !RotaryAxisUtil.CarriesWordTurns(axisName, axisConfig, strokes))
			{
				continue;
			}

			// Axes without a recorded position or a finite actual value keep no turns.
			var stoppedPosition = mcStopped != null ? SoftNcUtil.GetMachineStateDouble(mcStopped, axisName) : null;
			if (!stoppedPosition.HasValue || !resumeFrom.McByAxis.TryGetValue(axisName, out var actual)
			    || !double.IsFinite(actual))
			{
				continue;
			}

			// Only A, B and C arrive in radians and are converted, while any other axis value is
			// compared as it is.
			var actualDeg = axisName == NcKeyNames.A || axisName == NcKeyNames.B || axisName == NcKeyNames.C
				? actual * 180.0 / Math.PI : actual;
			if (Math.Abs(actualDeg - stoppedPosition.Value) <= tolerance)
			{
				settledTurns ??= new JsonObject();
				settledTurns[axisName] = turns;
			}
		}

		// The turns entry is replaced only when at least one axis settled, otherwise the existing
		// entry is left unchanged.
		if (settledTurns != null)
		{
			samplingPoint[NcKeyNames.AxisWordTurns] = settledTurns;
		}
	}

	private static void WriteMachineState(JsonObject jsonObject,
		IReadOnlyDictionary<string, double> mcByAxis)
	{
		// Creates the machine-state object when it is absent. Non-finite inputs are skipped, so
		// the previous value of that axis survives. For example, A = π/2 is stored as 90.
		var machineState = jsonObject[NcKeyNames.McSystem] as JsonObject;
		if (machineState == null)
		{
			jsonObject[NcKeyNames.McSystem] = machineState = new JsonObject();
		}

		foreach (var (axisName, value) in mcByAxis)
		{
			if (double.IsFinite(value))
			{
				machineState[axisName] = axisName == NcKeyNames.A || axisName == NcKeyNames.B
				                          || axisName == NcKeyNames.C
					? value * 180.0 / Math.PI : value;
			}
		}
	}

	/// <summary>
	/// 按实际轴位置决定各旋转轴沿用哪一份圈数：位置落在记录值上取记录的圈数，落在两者之间取当前的圈数。
	/// </summary>
	private static void WriteWordTurnsVotes(JsonObject jsonObject, JsonObject emphasisedState,
		IReadOnlyDictionary<string, double> expectedState, List<INcDependency> ncDependencyList)
	{
		// The solved set belongs to the resume base state and the recorded set to the stopped
		// block. Both are collected so an axis present in only one is still voted on.
		var solvedWordTurns = jsonObject[NcKeyNames.AxisWordTurns] as JsonObject;
		var recordedWordTurns = emphasisedState?[NcKeyNames.AxisWordTurns] as JsonObject;
		if (solvedWordTurns == null && recordedWordTurns == null)
		{
			return;
		}

		var axisConfig = ncDependencyList?.OfType<IMachineAxisConfig>().FirstOrDefault();
		var strokes = ncDependencyList?.OfType<IStrokeLimitConfig>().FirstOrDefault();
		var solvedMc = jsonObject[NcKeyNames.McSystem] as JsonObject;
		var recordedMc = emphasisedState?[NcKeyNames.McSystem] as JsonObject;
		var axisNames = new HashSet<string>();
		if (solvedWordTurns != null)
		{
			axisNames.UnionWith(solvedWordTurns.Select(u => u.Key));
		}

		if (recordedWordTurns != null)
		{
			axisNames.UnionWith(recordedWordTurns.Select(u => u.Key));
		}

		var votes = new JsonObject();
		foreach (var axisName in axisNames)
		{
			if (!RotaryAxisUtil.CarriesWordTurns(axisName, axisConfig, strokes))
			{
				continue;
			}

			var solvedTurns = solvedMc != null ? SoftNcUtil.GetMachineStateDouble(solvedMc, axisName) : null;
			if (solvedTurns.HasValue)
			{
				// Without a finite actual position, the base state's non-zero turns are kept
				// unchanged.
				if (!expectedState.TryGetValue(axisName, out var expectedRad) || !double.IsFinite(expectedRad))
				{
					var keptValue = solvedWordTurns?[axisName] as JsonValue;
					if (keptValue != null && keptValue.TryGetValue<int>(out var keptTurns) && keptTurns != 0)
					{
						votes[axisName] = keptTurns;
					}

					continue;
				}

				var expectedDeg = axisName == NcKeyNames.A || axisName == NcKeyNames.B || axisName == NcKeyNames.C
					? expectedRad * 180.0 / Math.PI : expectedRad;
				var recordedPosition = recordedMc != null ? SoftNcUtil.GetMachineStateDouble(recordedMc, axisName) : null;
				// An axis with no recorded position uses its solved position as the prediction, so
				// only the in-between branch can choose it.
				var predicted = recordedPosition ?? solvedTurns.Value;
				JsonObject chosen;
				// Worked example: solved 90, recorded 180. An actual 180 takes the recorded turns,
				// an actual 120 takes the solved turns, and an actual 200 keeps no turns for that
				// axis.
				if (Math.Abs(predicted - solvedTurns.Value) > 1e-6
				    && Math.Abs(expectedDeg - predicted) <= 1e-6)
				{
					chosen = recordedWordTurns;
				}
				else if (expectedDeg >= Math.Min(solvedTurns.Value, predicted) - 1e-6
				         && expectedDeg <= Math.Max(solvedTurns.Value, predicted) + 1e-6)
				{
					chosen = solvedWordTurns;
				}
				else
				{
					continue;
				}

				var chosenValue = chosen?[axisName] as JsonValue;
				// Zero or unreadable turn counts are never written.
				if (chosenValue != null && chosenValue.TryGetValue<int>(out var turns) && turns != 0)
				{
					votes[axisName] = turns;
				}
			}
		}

		// An empty vote removes the turns entry instead of leaving an empty object.
		if (votes.Count == 0)
		{
			jsonObject.Remove(NcKeyNames.AxisWordTurns);
		}
		else
		{
			jsonObject[NcKeyNames.AxisWordTurns] = votes;
		}
	}

	/// <summary>
	/// 从恢复请求的轴位置中取出指定轴的值，缺失时为 NaN。
	/// </summary>
	private static double GetMachineState(ResumeRequest resumeFrom, string name)
	{
		// A null position map or an absent axis both give NaN. The value keeps the request's unit,
		// radians for A, B and C.
		return resumeFrom.McByAxis != null && resumeFrom.McByAxis.TryGetValue(name, out var value)
			? value : double.NaN;
	}

	private static vec3d_t GetMachineStateVec3d(JsonObject jsonObject)
	{
		var machineState = jsonObject[NcKeyNames.McSystem] as JsonObject;
		// Each missing axis becomes NaN, and the degrees are converted to radians to match the
		// request's units.
		var aDeg = (machineState != null ? SoftNcUtil.GetMachineStateDouble(machineState, NcKeyNames.A) : null) ?? double.NaN;
		var bDeg = (machineState != null ? SoftNcUtil.GetMachineStateDouble(machineState, NcKeyNames.B) : null) ?? double.NaN;
		var cDeg = (machineState != null ? SoftNcUtil.GetMachineStateDouble(machineState, NcKeyNames.C) : null) ?? double.NaN;
		return new vec3d_t(aDeg * Math.PI / 180.0, bDeg * Math.PI / 180.0,
			cDeg * Math.PI / 180.0);
	}
}
