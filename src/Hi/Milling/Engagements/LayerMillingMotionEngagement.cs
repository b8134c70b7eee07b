namespace Hi.Milling.Engagements
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class LayerMillingMotionEngagement
    {
        public const string StepSubstractionColoringTreeKey = nameof(StepSubstractionColoringTreeKey);
    }
}
