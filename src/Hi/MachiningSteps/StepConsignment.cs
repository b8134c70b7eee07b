/*
 * Bundles one step's luggage with its milling force brief, physics state and optional written
 * values. The luggage is held as compact bytes, as a parsed object, or both. Whichever form is
 * missing is built on first access and published with a compare-exchange, so concurrent readers
 * end up sharing one instance. Consignments from LuggageOnly carry no brief or physics state and
 * report HasStep as false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Hi.MillingForces;
using Hi.Physics;

namespace Hi.MachiningSteps;

/// <summary>
/// 单步仿真中产生并随行程一同转交的携带物。
/// 在工序的单步模拟中产生<br/>
/// （1）该步行程形成的 <see cref="StepLuggage"/> （由此可获取该步生成的物理量与分析依赖的数据）；<br/>
/// （2）产生的铣削 <see cref="MillingForces.MillingForceBrief"/>（空行程时为 <see langword="null"/>）；<br/>
/// （3）附属的物理量赋值表 <see cref="SeqPhysicsState"/>；<br/>
/// </summary>
public sealed class StepConsignment
{
    /// <summary>
    /// From construction on, at least one of the two luggage fields is non-null; the other fills in
    /// lazily.
    /// </summary>
    private StepLuggageBytes? _luggageBytes;
    private StepLuggage? _stepLuggage;
    private readonly MillingForceBrief? _millingForceBrief;
    private readonly SeqPhysicsState _seqPhysicsState;
    private readonly bool _hasStep;
    private readonly int _stepIndex;
    private WrittenStepValues? _writtenValues;

    /// <summary>
    /// Takes bytes only; the parsed luggage is produced later by the StepLuggage getter.
    /// </summary>
    public StepConsignment(StepLuggageBytes luggageBytes, MillingForceBrief? millingForceBrief, SeqPhysicsState seqPhysicsState)
        : this(luggageBytes, null, millingForceBrief, seqPhysicsState ?? throw new ArgumentNullException(nameof(seqPhysicsState)), true)
    { }

    public StepConsignment(StepLuggageBytes luggageBytes, MillingForceBrief? millingForceBrief, SeqPhysicsState seqPhysicsState, WrittenStepValues? writtenValues)
        : this(luggageBytes, millingForceBrief, seqPhysicsState)
    {
        _writtenValues = writtenValues;
    }

    /// <summary>
    /// 在内部行程原样持有的下沉行程 <see cref="StepLuggage"/> 时使用。
    /// 热路径使用；仅在访问 <see cref="LuggageBytes"/> 时支付规范化成本。
    /// </summary>
    public StepConsignment(StepLuggage stepLuggage, MillingForceBrief? millingForceBrief, SeqPhysicsState seqPhysicsState)
        : this(null, stepLuggage ?? throw new ArgumentNullException(nameof(stepLuggage)), millingForceBrief, seqPhysicsState ?? throw new ArgumentNullException(nameof(seqPhysicsState)), true)
    { }

    /// <summary>
    /// 同时传入已写入的步值的重载。
    /// </summary>
    public StepConsignment(StepLuggage stepLuggage, MillingForceBrief? millingForceBrief, SeqPhysicsState seqPhysicsState, WrittenStepValues? writtenValues)
        : this(stepLuggage, millingForceBrief, seqPhysicsState)
    {
        _writtenValues = writtenValues;
    }
    internal StepConsignment(StepLuggageBytes? luggageBytes, StepLuggage? stepLuggage, MillingForceBrief? millingForceBrief, SeqPhysicsState seqPhysicsState, WrittenStepValues? writtenValues)
        : this(luggageBytes, stepLuggage, millingForceBrief, seqPhysicsState ?? throw new ArgumentNullException(nameof(seqPhysicsState)), true)
    {
        _writtenValues = writtenValues;
    }

    /// <summary>
    /// Every constructor funnels through here. The step index comes from the bytes when present,
    /// otherwise from the luggage. The other constructors check the physics state for null, but
    /// LuggageOnly passes null, so SeqPhysicsState reads null whenever HasStep is false.
    /// </summary>
    private StepConsignment(StepLuggageBytes? luggageBytes, StepLuggage? stepLuggage, MillingForceBrief? millingForceBrief, SeqPhysicsState? seqPhysicsState, bool hasStep)
    {
        if (luggageBytes is null && stepLuggage is null)
            throw new ArgumentNullException(nameof(luggageBytes), $"{nameof(luggageBytes)} and {nameof(stepLuggage)} cannot both be null.");

        _luggageBytes = luggageBytes;
        _stepLuggage = stepLuggage;
        _stepIndex = luggageBytes?.StepIndex ?? stepLuggage!.StepIndex;
        _millingForceBrief = millingForceBrief;
        _seqPhysicsState = seqPhysicsState!;
        _hasStep = hasStep;
    }

    /// <summary>仅持有 <see cref="StepLuggageBytes"/>，不携带铣力摘要与物理量表。</summary>
    public static StepConsignment LuggageOnly(StepLuggageBytes luggageBytes)
    {
        return new StepConsignment(luggageBytes, null, null, null, false);
    }

    /// <summary>仅持有 <see cref="StepLuggage"/>，不携带铣力摘要与物理量表。</summary>
    public static StepConsignment LuggageOnly(StepLuggage stepLuggage)
    {
        return new StepConsignment(null, stepLuggage ?? throw new ArgumentNullException(nameof(stepLuggage)), null, null, false);
    }
    /// <summary>
    /// 单步的已暂存紧凑载荷。
    /// </summary>
    public StepLuggageBytes LuggageBytes
    {
        get
        {
            StepLuggageBytes? existing = Volatile.Read(in _luggageBytes);
            if (existing is not null)
                return existing;

            // Reaching this line means the bytes field is null, so the construction rule
            // guarantees the luggage field is set.
            var created = StepLuggageBytes.Of(Volatile.Read(in _stepLuggage)!);
            // If another thread stored bytes first, CompareExchange returns that instance and the
            // locally built one is dropped, so every caller sees the same object.
            return Interlocked.CompareExchange(ref _luggageBytes, created, null) ?? created;
        }
    }

    /// <summary>
    /// 单步的行程。
    /// </summary>
    public StepLuggage StepLuggage
    {
        get
        {
            StepLuggage? existing = Volatile.Read(in _stepLuggage);
            if (existing is not null)
                return existing;

            // Reaching this line means the luggage field is null, so LuggageBytes returns the
            // stored bytes without building anything, and those bytes are parsed.
            var created = LuggageBytes.Parse();
            return Interlocked.CompareExchange(ref _stepLuggage, created, null) ?? created;
        }
    }

    /// <summary>
    /// Unlike the StepLuggage property, this never parses: it returns null while only bytes are
    /// held and nothing has yet asked for the parsed form.
    /// </summary>
    internal StepLuggage? ReadLuggage()
    {
        return Volatile.Read(in _stepLuggage);
    }

    /// <summary>
    /// 该步铣削载荷的负载摘要，无行程为 null。
    /// 更多实际负载的参数——比如扭距与功率——可以从 <see cref="SeqPhysicsState"/> 获取。
    /// </summary>
    public MillingForceBrief? MillingForceBrief => _millingForceBrief;

    /// <summary>
    /// 该步产生的物理状态的离散采样集合。
    /// </summary>
    public SeqPhysicsState SeqPhysicsState => _seqPhysicsState;

    /// <summary>由 <c>LuggageOnly</c> 创建时为 <see langword="false"/>，否则为 <see langword="true"/>。</summary>
    public bool HasStep => _hasStep;

    /// <summary>与行程一致的步索引。</summary>
    public int StepIndex => _stepIndex;

    public WrittenStepValues? WrittenValues => Volatile.Read(in _writtenValues);

    /// <summary>
    /// Creates the written values on first use with the same compare-exchange pattern, so racing
    /// callers receive one shared instance.
    /// </summary>
    public WrittenStepValues GetOrCreateWrittenValues()
    {
        WrittenStepValues? currentValues = Volatile.Read(in _writtenValues);
        if (currentValues != null)
            return currentValues;

        var createdValues = new WrittenStepValues();
        return Interlocked.CompareExchange(ref _writtenValues, createdValues, null) ?? createdValues;
    }

    /// <summary>
    /// Goes through GetOrCreateWrittenValues, so it works even when no written values were supplied
    /// at construction.
    /// </summary>
    public KeyValuePair<string, object>[] TakeWrittenValuesForWrite()
    {
        return GetOrCreateWrittenValues().TakeForWrite();
    }
}
