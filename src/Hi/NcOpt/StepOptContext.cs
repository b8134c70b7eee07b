/*
 * Holds a step adjustment, option set and extended index segment, plus two flags: whether anything
 * was touched on that segment and whether it is locked, the lock being settable only internally.
 */
namespace Hi.NcOpt
{
    using Hi.Common;

    public class StepOptContext
    {
        /// <summary>
        /// Starts false; the constructor never sets it.
        /// </summary>
        private bool extendedSegmentLocked;

        public StepAdjustment StepAdjustment { get; set; }

        public NcOptOption NcOptOption { get; set; }

        public IndexSegment ExtendedIndexSegment { get; set; }

        public bool IsAnyTouchedOnExtendedSegment { get; set; }

        internal bool ExtendedSegmentLocked()
        {
            return extendedSegmentLocked;
        }

        internal void SetExtendedSegmentLocked(bool locked)
        {
            extendedSegmentLocked = locked;
        }

        public StepOptContext(StepAdjustment optStep, NcOptOption ncOptOption, IndexSegment expandedIndexSegment)
        {
            this.StepAdjustment = optStep;
            this.NcOptOption = ncOptOption;
            ExtendedIndexSegment = expandedIndexSegment;
        }
    }
}
