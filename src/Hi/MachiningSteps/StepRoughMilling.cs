namespace Hi.MachiningSteps
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class StepRoughMilling
    {
        public const string CarrierToolMillingSpindleIndexKey = nameof(CarrierToolMillingSpindleIndexKey);
    }
}
