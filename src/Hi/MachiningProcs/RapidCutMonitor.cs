/*
 * Watches machining steps for rapid moves that still touch and remove material, and groups
 * consecutive touching rapid steps that share a line key into one accumulation. SampleOf turns
 * each step into a Sample, and Observe takes samples one at a time in step order. A non-rapid
 * sample, or a rapid one with a new line key, closes the open group through Flush, which yields a
 * Report only when the removed volume reaches the threshold. The instance keeps the open group and
 * whether the spindle has run, so Reset is needed before a new run; Emit turns a Report into a
 * validation warning on the sink.
 */
using App.Localization;
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

public sealed class RapidCutMonitor
{
	public const string MessageId = "Play-RapidCut--Detected";

	public readonly record struct Sample(int StepIndex, int? LineNo, object? LineKey,
		ISentenceCarrier? Carrier, bool IsRapid, bool IsTouched,
		bool IsSpindleStopped, double RemovedVolume_mm3, double CuttingDepth_mm)
	{
		public bool IsSpringBackGraze{ get; init; }
	}

	public readonly record struct Report(int StepIndex, ISentenceCarrier? Carrier,
		int? LineNo, int TouchedStepCount, double RemovedVolume_mm3,
		double MaxCuttingDepth_mm)
	{
		public int LastTouchedStepIndex{ get; init; }
	}

	private bool spindleHasRun,isAccumulating;
	private object? accumLineKey;
	private int? accumLineNo;
	private int accumStepIndex,lastTouchedStepIndex;
	private ISentenceCarrier? accumCarrier;
	private int touchedStepCount;
	private double removedVolume_mm3,maxCuttingDepth_mm;

	public static Sample SampleOf(MachiningStep step)
	=>SampleOf (step,false);

	public static Sample SampleOf(MachiningStep step, bool isSpringBackGraze)
	{
		var mm=step.MachineMotionStep;
		var touched=step.IsTouched;
		double mm2=step.Mrr_mm3ds;
		// Volume is the removal rate times the step duration, e.g. 2 mm3/s over 0.5 s gives 1 mm3;
		// untouched steps or a NaN rate give 0.
		double volume=(touched&&!double.IsNaN (mm2))?mm2*mm.StepDuration.TotalSeconds
			:0;
		int? weaveLineNo=step.LineNo;
		// Without a line number the key falls back to the step's sentence, or to its step index if
		// there is no sentence, so such a step still groups only with matching steps.
		object weaveLineKey=weaveLineNo!=null
			?(object)weaveLineNo.Value
			:(object?)step.GetSentence ()??step.StepIndex;
		return new Sample (step.StepIndex,weaveLineNo,weaveLineKey,
			step.SourceCommand,mm.IsRapid,touched,
			mm.SpindleSpeed_radds==0,volume,
			touched?step.CuttingDepth_mm:0)
		{
			IsSpringBackGraze=touched&&isSpringBackGraze,
		};
	}

	public bool Observe(in Sample sample, double volumeThreshold_mm3,
		bool collisionDetectionEnabled, out Report report)
	{
		report=default;
		if(!sample.IsSpindleStopped)
			spindleHasRun=true;
		if(!sample.IsRapid)
			return this.Flush (volumeThreshold_mm3,out report);
		// Until the spindle has turned once, stopped-spindle rapid samples are ignored when
		// collision detection is on, and they neither close nor extend the open group.
		if(sample.IsSpindleStopped&&!spindleHasRun&&collisionDetectionEnabled)
			return false;
		bool emitted=false;
		// Closing the group on a key change first keeps each report to a single line key.
		if(this.isAccumulating&&!object.Equals (this.accumLineKey,sample.LineKey))
			emitted=this.Flush (volumeThreshold_mm3,out report);
		// Untouched or spring-back graze samples add nothing, yet a group with the same key stays
		// open across them.
		if(!sample.IsTouched||sample.IsSpringBackGraze)
			return emitted;
		if(!this.isAccumulating)
		{
			this.isAccumulating=true;
			this.accumLineKey=sample.LineKey;
			this.accumLineNo=sample.LineNo;
			this.accumStepIndex=sample.StepIndex;
			this.accumCarrier=sample.Carrier;
			touchedStepCount=0;
			removedVolume_mm3=0;
			maxCuttingDepth_mm=0;
		}
		++touchedStepCount;
		lastTouchedStepIndex=sample.StepIndex;
		removedVolume_mm3+=sample.RemovedVolume_mm3;
		if(sample.CuttingDepth_mm>maxCuttingDepth_mm)
			maxCuttingDepth_mm=sample.CuttingDepth_mm;
		return emitted;
	}

	public void Observe(in Sample sample, double volumeThreshold_mm3,
		bool collisionDetectionEnabled,
		System.IProgress<StepDiagnostic>? sink)
	{
		if(this.Observe (in sample,volumeThreshold_mm3,
			collisionDetectionEnabled,out var report))
			Emit (in report,sink);
	}

	public bool Flush(double volumeThreshold_mm3, out Report report)
	{
		report=default;
		if(!isAccumulating)
			return false;
		// With a threshold of 5 mm3, an accumulated 4.2 mm3 gives no report, but the group is
		// still cleared.
		bool emitted=touchedStepCount>0&&removedVolume_mm3>=volumeThreshold_mm3;
		if(emitted)
			report=new Report (accumStepIndex,accumCarrier,this.accumLineNo,touchedStepCount,removedVolume_mm3,maxCuttingDepth_mm)
				{ LastTouchedStepIndex=lastTouchedStepIndex,};
		this.ClearAccumulation ();
		return emitted;
	}

	public void Flush(double volumeThreshold_mm3,
		System.IProgress<StepDiagnostic>? sink)
	{
		if(this.Flush (volumeThreshold_mm3,out var report))
			Emit (in report,sink);
	}

	public static void Emit(in Report report,
		System.IProgress<StepDiagnostic>? sink)
	{
		if(sink==null)
			return;
		int stepIndex=report.StepIndex;
		ISentenceCarrier? carrier=report.Carrier;
		// A missing line number is shown with the StringTable.MG text instead.
		string lineText=report.LineNo?.ToString()??StringTable.MG();
		int touchedStepCount=report.TouchedStepCount;
		double removedVolume=report.RemovedVolume_mm3;
		double maxCuttingDepth=report.MaxCuttingDepth_mm;
		MessageUtil.ValidationWarningFmt (
			StepDiagnosticAnchorUtil.AnchoredToStep (sink,stepIndex,carrier),
			MessageId,$"Hi-!!-RapidCut--Step(Line#{lineText},Step#{stepIndex})--Removed({removedVolume:F4} mm3 in {touchedStepCount} step(s)) above the cutting-volume threshold at the original feed within max cut depth {maxCuttingDepth:F4} mm.");
	}

	public void Reset()
	{
		// Unlike Flush, Reset also forgets that the spindle has run.
		spindleHasRun=false;
		this.ClearAccumulation ();
	}

	private void ClearAccumulation()
	{
		isAccumulating=false;
		this.accumLineKey=null;
		accumLineNo=null;
		accumStepIndex=lastTouchedStepIndex=0;
		accumCarrier=null;
		touchedStepCount=0;
		removedVolume_mm3=maxCuttingDepth_mm=0;
	}
}
