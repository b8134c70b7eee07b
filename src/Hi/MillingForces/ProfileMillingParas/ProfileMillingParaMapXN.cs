/*
 * Holds string constants whose values are their own member names through nameof, plus one integer
 * constant, DIGILE_COUNT. Because each value follows its name, renaming a member also changes the
 * text it stands for, so any text already written with the old value would no longer match.
 */
namespace Hi.MillingForces.ProfileMillingParas
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ProfileMillingParaMapXN
    {
        public const string BottomShearParas = nameof(BottomShearParas);
        /// <summary>
        /// LocalProfileMillingPara copies this value into its sInterval constant, so a change here
        /// changes that separator too.
        /// </summary>
        public const string CsvSeparator = nameof(CsvSeparator);
        public const int DIGILE_COUNT = 6;
        public const string FluteFormNum = nameof(FluteFormNum);
        public const string FluteIndex = nameof(FluteIndex);
        public const string FluteNum = nameof(FluteNum);
        public const string IsUpperSideContained = nameof(IsUpperSideContained);
        public const string Item = nameof(Item);
        public const string Name = nameof(Name);
        public const string Note = nameof(Note);
        public const string PitchAngle = nameof(PitchAngle);
        public const string PitchIndex = nameof(PitchIndex);
        public const string PloughPara = nameof(PloughPara);
        public const string SideShearParas = nameof(SideShearParas);
        public const string SideYawXeles = nameof(SideYawXeles);
        public const string SideYDivisionNum = nameof(SideYDivisionNum);
        public const string SideYParaNum = nameof(SideYParaNum);
        public const string SideYXXeles = nameof(SideYXXeles);
        public const string SideZDivisionNum = nameof(SideZDivisionNum);
        public const string SideZParaNum = nameof(SideZParaNum);
        public const string ValueXele = nameof(ValueXele);
        /// <summary>
        /// Same text as the XName constants of ProfileMillingParaMapRapidProtoXN and its _v2
        /// variant, since each is nameof(XName).
        /// </summary>
        public const string XName = nameof(XName);
        public const string YawAngle = nameof(YawAngle);
        public const string YawIndex = nameof(YawIndex);
    }
}
