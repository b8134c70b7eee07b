/*
 * Constants whose values are their own member names through nameof. Each string is fixed at
 * compile time, and renaming a member changes the key it yields.
 */
namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class MachineStateJsonUtil
    {
        public const string Abc = nameof(Abc);
        public const string OverrideFlag = nameof(OverrideFlag);
        public const string RangeIndex = nameof(RangeIndex);
        public const string Rapid = nameof(Rapid);
        /// <summary>
        /// The two Rtcp spell names differ only in Height and Pivot, so they give two distinct
        /// keys.
        /// </summary>
        public const string RtcpHeightOffsetTransformSpell = nameof(RtcpHeightOffsetTransformSpell);
        public const string RtcpPivotOffsetTransformSpell = nameof(RtcpPivotOffsetTransformSpell);
        public const string Spell = nameof(Spell);
        public const string TCPM = nameof(TCPM);
        public const string Tfh = nameof(Tfh);
        public const string TL = nameof(TL);
        public const string Transform = nameof(Transform);
    }
}
