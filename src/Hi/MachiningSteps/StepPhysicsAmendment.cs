namespace Hi.MachiningSteps
{
    /// <summary>
    /// The physics amendment of a step: the step's index in the sequential-step list plus the step's milling-force luggage, milling-force brief and sequential-physics state.
    /// </summary>
    /// <param name="stepIndex">The step's index in the sequential-step list.</param>
    /// <param name="millingForceLuggage">The step's milling-force luggage (can be null).</param>
    /// <param name="millingForceBrief">The step's milling-force brief (can be null).</param>
    /// <param name="seqPhysicsState">The step's sequential-physics state.</param>
    public sealed class StepPhysicsAmendment
    {
        /// <summary>
        /// The step's index in the sequential-step list.
        /// </summary>
        public int StepIndex { get; }

        /// <summary>
        /// The step's milling-force luggage, or null.
        /// </summary>
        public MillingForces.MillingForceLuggage MillingForceLuggage { get; }

        /// <summary>
        /// The step's milling-force brief, or null.
        /// </summary>
        public MillingForces.MillingForceBrief MillingForceBrief { get; }

        /// <summary>
        /// The step's sequential-physics state.
        /// </summary>
        public Physics.SeqPhysicsState SeqPhysicsState { get; }

        /// <inheritdoc/>
        public StepPhysicsAmendment(
            int stepIndex,
            MillingForces.MillingForceLuggage millingForceLuggage,
            MillingForces.MillingForceBrief millingForceBrief,
            Physics.SeqPhysicsState seqPhysicsState)
        {
            if (millingForceLuggage != null && millingForceLuggage.StepIndex != stepIndex)
                throw new System.ArgumentException(
                    $"The milling-force luggage's {nameof(MillingForces.MillingForceLuggage.StepIndex)} ({millingForceLuggage.StepIndex}) does not match the amendment's {nameof(StepIndex)} ({stepIndex}).",
                    nameof(millingForceLuggage));

            StepIndex = stepIndex;
            MillingForceLuggage = millingForceLuggage;
            MillingForceBrief = millingForceBrief;
            SeqPhysicsState = seqPhysicsState ?? throw new System.ArgumentNullException(nameof(seqPhysicsState), "The sequential-physics state must not be null.");
        }
    }
}
