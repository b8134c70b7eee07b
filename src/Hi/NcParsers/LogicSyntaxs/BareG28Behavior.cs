namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>How a bare G28 (no axis words) is processed.</summary>
    public enum BareG28Behavior
    {
        /// <summary>Direction-model behavior: all bare-capable axes are at home.</summary>
        All,
        /// <summary>First unknown axis receives its configured home position; use G28 to restart detection.</summary>
        FirstUnknownAxisHome,
        /// <summary>A bare G28 raises an alarm.</summary>
        Alarm,
        AllAxesHome = All
    }
}
