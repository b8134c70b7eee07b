namespace DrameLio.StepSelectionUtils
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class DefinitionNames
    {
        public const string workCoordinateCodeAnchorName = nameof(workCoordinateCodeAnchorName);
        public const string workCoordinateCodeName = nameof(workCoordinateCodeName);
    }
}
