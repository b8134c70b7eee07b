/*
 * Provides JSON keys used by the Fanuc evaluation syntaxes. Phase, n, h, calledFile and arguments
 * name the fields of the call record FanucMacroCallSyntax writes, and FanucModalMacroCall is the
 * block key ClearMemorizedMacroCall removes.
 */
namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class HiJP
    {
        public const string arguments = nameof(arguments);
        public const string Assignments = nameof(Assignments);
        public const string calledFile = nameof(calledFile);
        public const string FanucModalMacroCall = nameof(FanucModalMacroCall);
        public const string FanucSystemVariables = nameof(FanucSystemVariables);
        public const string FanucTimerMsHrPin = nameof(FanucTimerMsHrPin);
        public const string FanucTimerMsHrUnpinnable = nameof(FanucTimerMsHrUnpinnable);
        public const string GlobalBlockSkip_n = nameof(GlobalBlockSkip_n);
        public const string gMacroCycle = nameof(gMacroCycle);
        /// <summary>
        /// The values come from nameof, so the key text is lowercase exactly like these members.
        /// JSON key lookups are case-sensitive, so "h" and "H" differ.
        /// </summary>
        public const string h = nameof(h);
        public const string Macro = nameof(Macro);
        public const string ModalMacroPassthroughMarker = nameof(ModalMacroPassthroughMarker);
        public const string n = nameof(n);
        public const string Phase = nameof(Phase);
        public const string Skipped = nameof(Skipped);
        public const string VariableAssignments = nameof(VariableAssignments);
    }
}
