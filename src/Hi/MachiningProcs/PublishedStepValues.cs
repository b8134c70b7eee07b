using Hi.MachiningSteps;
using Hi.NcParsers.Dependencys;

namespace Hi.MachiningProcs;
/// <summary>
/// 書き出し済みのステップ値を表します
/// </summary>
/// <param name="StepIndex">ステップ インデックス</param>
/// <param name="Values">書き出した値</param>
public sealed record PublishedStepValues(int StepIndex, WrittenStepValues Values);
