using Hi.Common;
using Hi.MillingForces;
using Hi.Physics;

namespace Hi.MachiningSteps;

/// <summary>
/// 单步的轻量摘要：铣力统计与物理状态。
/// </summary>
/// <param name="StepIndex">步序索引（与行程的步序一致）。</param>
/// <param name="MillingForceBrief">该步铣削负载的标量统计摘要。</param>
/// <param name="SeqPhysicsState">该步的物理状态。</param>
public sealed record class StepBrief(
    int StepIndex,
    MillingForceBrief? MillingForceBrief,
    SeqPhysicsState SeqPhysicsState);
