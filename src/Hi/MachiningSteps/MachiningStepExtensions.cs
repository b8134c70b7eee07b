/*
 * Holds string key constants for machining steps; each value is its own identifier taken through
 * nameof, so renaming a member changes the key text as well.
 */
namespace Hi.MachiningSteps
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static partial class MachiningStepExtensions
    {
        public const string FiniteToolLifeKey = nameof(FiniteToolLifeKey);
        public const string IdentifierKey = nameof(IdentifierKey);
        public const string TitleKey_1 = nameof(TitleKey_1);
        public const string ToolPositionAtEndOfPassKey = nameof(ToolPositionAtEndOfPassKey);
        public const string ToolPositionAtPassContactKey = nameof(ToolPositionAtPassContactKey);
        public const string ToolPositionAtStartOfPassKey = nameof(ToolPositionAtStartOfPassKey);
    }
}
