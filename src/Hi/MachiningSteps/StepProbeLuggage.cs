using HiGeom = Hi.Geom;
using HiMilling = Hi.Milling;
using HiEngagements = Hi.Milling.Engagements;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// Luggage of data to study machining step processing.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Could carry the milling engagement of the study as blackboard data of the machining-step architecture.
    /// </para>
    /// </remarks>
    public class StepProbeLuggage
    {
        /// <summary>
        /// The step index, the key to link the luggage to a step.
        /// </summary>
        public int StepIndex { get; set; }

        /// <summary>
        /// The total area of the contact contours of the study.
        /// </summary>
        public double? ContactContoursArea { get; set; }

        /// <summary>
        /// The layer milling engagement of the study.
        /// </summary>
        public HiEngagements.LayerMillingEngagement LayerMillingEngagement { get; set; }

        /// <summary>
        /// The chip truncation table of the study.
        /// </summary>
        public MillingForces.ChipTruncationTable ChipTruncation { get; set; }

        /// <summary>
        /// Initializes a new instance of <see cref="StepProbeLuggage"/>.
        /// </summary>
        public StepProbeLuggage()
        { }

        /// <summary>
        /// Initializes a new instance of <see cref="StepProbeLuggage"/>.
        /// </summary>
        /// <param name="stepIndex">The step index.</param>
        /// <param name="contactContoursArea">The total area of the contact contours.</param>
        /// <param name="layerMillingEngagement">The layer milling engagement.</param>
        /// <param name="chipTruncation">The chip truncation table.</param>
        public StepProbeLuggage(
            int stepIndex,
            double? contactContoursArea,
            HiEngagements.LayerMillingEngagement layerMillingEngagement,
            MillingForces.ChipTruncationTable chipTruncation)
        {
            StepIndex = stepIndex;
            ContactContoursArea = contactContoursArea;
            LayerMillingEngagement = layerMillingEngagement;
            ChipTruncation = chipTruncation;
        }

        /// <summary>
        /// Extracts the luggage of a step luggage row.
        /// </summary>
        /// <param name="row">The step luggage row (can be null).</param>
        /// <returns>The extracted luggage, or null if <paramref name="row"/> is null.</returns>
        public static StepProbeLuggage Of(StepLuggage row)
        {
            return row is null ? null : new StepProbeLuggage(
                row.StepIndex,
                row.Substraction?.ContactContoursArea,
                row.LayerMillingEngagement,
                row.ChipTruncation);
        }
    }
}
