/*
 * Constants naming keys through nameof; each value is the identifier exactly as spelled, trailing
 * underscore included. For example, Tool_mm_ yields Tool_mm_ and DataRange_ yields DataRange_.
 * Renaming a member changes the key that is written or read.
 */
namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class XmlJson
    {
        public const string AutomatedControlNumber = nameof(AutomatedControlNumber);
        public const string ClockWise = nameof(ClockWise);
        public const string DataRange_ = nameof(DataRange_);
        public const string InputMachineState = nameof(InputMachineState);
        public const string Number_ = nameof(Number_);
        public const string ProcessNumber_ = nameof(ProcessNumber_);
        public const string SpindleDirection_ = nameof(SpindleDirection_);
        public const string StockDeclaration_ = nameof(StockDeclaration_);
        public const string StockDeclarationJsonValue_ = nameof(StockDeclarationJsonValue_);
        public const string Tool_mm_ = nameof(Tool_mm_);
        public const string ToolCall_0el = nameof(ToolCall_0el);
        public const string ToolChange = nameof(ToolChange);
        /// <summary>
        /// ToolLength_mm_, ToolLengthCompensation_mm_ and ToolRadius_mm_ are distinct strings, so a
        /// value written under one is not found under another.
        /// </summary>
        public const string ToolLength_mm_ = nameof(ToolLength_mm_);
        public const string ToolLengthCompensation_mm_ = nameof(ToolLengthCompensation_mm_);
        public const string ToolRadius_mm_ = nameof(ToolRadius_mm_);
    }
}
