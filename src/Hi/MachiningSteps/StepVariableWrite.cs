namespace Hi.MachiningSteps
{
    /// <summary>
    /// A deferred write to the step variable values of a machining step.
    /// </summary>
    /// <param name="StepIndex">The index of the machining step to write the variable value.</param>
    /// <param name="Key">The key of the variable to be written.</param>
    /// <param name="Value">The value to be written.</param>
    public readonly record struct StepVariableWrite(
        int StepIndex,
        string Key,
        object Value)
    {
        /// <summary>
        /// The segment length.
        /// </summary>
        public const int SegmentLength = 4096;
    }
}
