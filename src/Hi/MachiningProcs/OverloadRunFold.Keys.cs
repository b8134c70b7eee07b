/*
 * Names six string keys, each equal to its own member name. They form pairs of a current ratio and
 * its maximum for spindle torque, spindle power and stress.
 */
namespace Hi.MachiningProcs
{
    public sealed partial class OverloadRunFold
    {
        public const string SpindleTorqueRatioKey = nameof(SpindleTorqueRatioKey);
        public const string MaxSpindleTorqueRatioKey = nameof(MaxSpindleTorqueRatioKey);
        public const string SpindlePowerRatioKey = nameof(SpindlePowerRatioKey);
        public const string MaxSpindlePowerRatioKey = nameof(MaxSpindlePowerRatioKey);
        public const string StressRatioKey = nameof(StressRatioKey);
        public const string MaxStressRatioKey = nameof(MaxStressRatioKey);
    }
}
