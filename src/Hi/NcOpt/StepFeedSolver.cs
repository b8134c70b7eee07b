using Hi.MachiningSteps;

namespace Hi.NcOpt
{
    /// <summary>Feed quantities of machining steps.</summary>
    public static class StepFeedSolver
    {
        /// <summary>Tool tip travel of the step on the workpiece, in mm; without poses, the tip feedrate times the step duration.</summary>
        public static double GetTipTravelOfStep_mm(List<MachiningStep> machiningSteps, int stepIndex)
        {
            var motion = machiningSteps?[stepIndex]?.MachineMotionStep;
            if (motion == null)
                return 0;
            if (motion.SeqOnWorkpieceGeomCoordinate is { } s)
                return (s.cur.Trans - s.pre.Trans).Length;
            return motion.ActualTipFeedrate_mmds * motion.StepDuration.TotalSeconds;
        }
    }
}
