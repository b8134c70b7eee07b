/*
 * Resolves a selection's begin and end into step indices on a cutter-location strip. Each bound
 * takes a stored step index, searches between the stored indices by source line, or finds the
 * first or last step that touches material. The bound's optional shift then adjusts the result.
 */
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using System;

namespace DrameLio.StepSelectionUtils
{
    public static class BoundSelectorUtil
    {
        /// <summary>
        /// Begin and end are resolved independently, so nothing ensures that begin is at most end.
        /// </summary>
        public static Common.Range<int> GetStepRange(this ClStrip clStrip, BoundSelectorPair rangeStepLineMark)
            => new Common.Range<int>(clStrip.GetStepIndex(rangeStepLineMark, BoundSelectorPair.BoundLocale.Begin), clStrip.GetStepIndex(rangeStepLineMark, BoundSelectorPair.BoundLocale.End));

        /// <summary>
        /// Every search stays between the stored Begin and End step indices, which index StripPoses
        /// directly and so must lie within the strip.
        /// </summary>
        private static int GetStepIndex(this ClStrip host, BoundSelectorPair stepLineMark, BoundSelectorPair.BoundLocale boundLocale)
        {
            var bound = stepLineMark.GetStepSectionBound(boundLocale);

            int stepIndex;

            switch (bound.KeyAnchorMode)
            {
                case AnchorMode.Undefined:
                    throw new Exception();
                case AnchorMode.LineBegin:
                    // LineBegin keeps the stored index for the begin side, while the end side is
                    // found by a backward search by source line.
                    if (boundLocale == BoundSelectorPair.BoundLocale.Begin)
                        stepIndex = stepLineMark.Begin.BoundStepIndex;
                    else
                        stepIndex = FindStepAfterLineFromEnd(bound, host, stepLineMark.Begin.BoundStepIndex, stepLineMark.End.BoundStepIndex);

                    break;

                case AnchorMode.LineEnd:
                    // LineEnd mirrors this, keeping the stored end index and searching forward for
                    // the begin side.
                    if (boundLocale == BoundSelectorPair.BoundLocale.End)
                        stepIndex = stepLineMark.End.BoundStepIndex;
                    else
                        stepIndex = FindStepIndex_LastTouch(bound, host, stepLineMark.Begin.BoundStepIndex, stepLineMark.End.BoundStepIndex);
                    break;

                // Touch anchors ignore source lines and give -1 when nothing in the inclusive
                // range touches material.
                case AnchorMode.FirstTouch:
                    stepIndex = host.FindFirstTouchStepIndex(stepLineMark.Begin.BoundStepIndex, stepLineMark.End.BoundStepIndex);
                    break;

                case AnchorMode.LastTouch:
                    stepIndex = host.FindLastTouchStepIndex(stepLineMark.Begin.BoundStepIndex, stepLineMark.End.BoundStepIndex);
                    break;

                default:
                    throw new NotSupportedException();
            }

            stepIndex = bound.Shift?.GetShiftedStepIndex(host, stepIndex) ?? stepIndex;

            return stepIndex;
        }

        /// <summary>
        /// Walks backward to the last step whose source line compares before the target, skipping
        /// steps that have no MachiningStep or no source line.
        /// </summary>
        internal static int FindStepAfterLineFromEnd(Common.FileLines.IFileLineIndex target, ClStrip host, int beginStepIndex, int endStepIndex)
        {
            for (int stepIndex = endStepIndex; stepIndex >= beginStepIndex; stepIndex--)
            {
                var fileLine = (host.StripPoses[stepIndex].State as MachiningStep)?.SourceCommand?.GetSentence().FirstIndexedFileLine;

                if (fileLine is not null
                    && Common.FileLines.FileLineUtil.CompareFileLine(target, fileLine) > 0)
                {
                    // Example: a range of 10..20 where steps 10 to 14 come from earlier lines
                    // gives 15, and if step 20 itself is earlier, the result is 21.
                    return stepIndex + 1;
                }
            }
            return beginStepIndex;
        }

        /// <summary>
        /// Returns the first step from begin up to but excluding end whose source line compares
        /// after the target, or end when none does.
        /// </summary>
        private static int FindStepIndex_LastTouch(Common.FileLines.IFileLineIndex target, ClStrip host, int beginStepIndex, int endStepIndex)
        {
            for (int stepIndex = beginStepIndex; stepIndex < endStepIndex; stepIndex++)
            {
                var fileLine = (host.StripPoses[stepIndex].State as MachiningStep)?.SourceCommand?.GetSentence().FirstIndexedFileLine;

                if (fileLine is not null
                    && Common.FileLines.FileLineUtil.CompareFileLine(target, fileLine) < 0)
                {
                    return stepIndex;
                }
            }
            return endStepIndex;
        }

        /// <summary>
        /// Both touch searches include both ends of the range, and each returns the touching step
        /// nearest the side it starts from.
        /// </summary>
        private static int FindFirstTouchStepIndex(this ClStrip host, int beginStepIndex, int endStepIndex)
        {
            for (int stepIndex = beginStepIndex; stepIndex <= endStepIndex; stepIndex++)
            {
                if ((host.StripPoses[stepIndex].State as MachiningStep)?.IsTouched ?? false)
                    return stepIndex;
            }
            return -1;
        }

        private static int FindLastTouchStepIndex(this ClStrip host, int beginStepIndex, int endStepIndex)
        {
            for (int stepIndex = endStepIndex; stepIndex >= beginStepIndex; stepIndex--)
            {
                if ((host.StripPoses[stepIndex].State as MachiningStep)?.IsTouched ?? false)
                    return stepIndex;
            }
            return -1;
        }
    }
}
