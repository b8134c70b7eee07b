/*
 * Holds the settings for optimizing NC command points and moves them between an object, an XML
 * element, a copy and equality checks. The XML constructor reads child elements by tag name and
 * falls back to field defaults for optional tags; ToXElement writes every tag back. The copy
 * constructor, Equals and GetHashCode each walk the same set of settings, so a new setting must be
 * added to all of them and to both XML methods to survive a round trip. Feedrates are stored in
 * mm/s and shown in mm/min through converting properties. The lazily created preference dictionary
 * is copied and compared but never written to XML or hashed.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MillingForces;
using System.Xml;
using System.Xml.Linq;

namespace Hi.NcOpt
{
    /// <summary>
    /// Mutable option bag: every setting is a plain field with a pass-through property, except the
    /// unit-converting feedrate properties, the reciprocal utilization factors and the compensation
    /// bit flags, which derive their values from other fields.
    /// </summary>
    public class NcOptOption : IMakeXmlSource, IEquatable<NcOptOption>, IToXElement
    {
        /// <summary>
        /// Registers a generator under XName so the factory can rebuild this type from XML; a null
        /// factory means XFactory.Default.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            if (factory == null)
                factory = XFactory.Default;

            // TryAdd keeps any generator already registered under this name, so calling Reg more
            // than once has no further effect; the generator builds an instance from its first
            // argument and ignores the other four.
            factory.Generators.TryAdd(XName, (_1, _2, _3, _4, _5) =>
                new NcOptOption(_1)
            );
        }

        public static string XName =>
            "NcOptOption";

        /// <summary>
        /// Element names come from the string table at each access rather than literals, and the
        /// XML constructor and ToXElement must use the same accessor for each setting.
        /// </summary>
        static string tag_enable_opt => StringTable.CachedString768();
        static string tag_enable_depth_split => StringTable.CachedString769();
        static string tag_enable_feedrate_opt => StringTable.CachedString770();
        static string tag_pre_distance => StringTable.CachedString771();
        static string tag_post_distance => StringTable.CachedString772();
        static string tag_enable_interpolation => StringTable.CachedString773();
        static string tag_omit_leading_zero => StringTable.CachedString774();
        static string tag_fr_assignment_ratio => StringTable.CachedString775();
        static string tag_min_feed_per_tooth => StringTable.CachedString776();
        static string tag_max_feed_per_tooth => StringTable.CachedString777();
        static string tag_enable_src_fr_floor => StringTable.CachedString778();
        static string tag_src_fr_floor_ratio => StringTable.CachedString779();
        static string tag_min_feedrate => StringTable.CachedString780();
        static string tag_max_feedrate => StringTable.CachedString781();
        static string tag_rapid_feed => StringTable.CachedString782();
        static string tag_max_acceleration => StringTable.CachedString783();
        static string tag_max_jerk => StringTable.CachedString784();
        static string tag_prefered_force => StringTable.CachedString785();
        static string tag_yielding_safety_factor => StringTable.CachedString786();
        static string tag_thermal_yield_safety_factor => StringTable.CachedString787();
        static string tag_max_spindle_torque_safety_factor => StringTable.CachedString788();
        static string tag_max_spindle_power_safety_factor => StringTable.CachedString789();
        static string tag_EnableCompensationBit => StringTable.CachedString790();

        /// <summary>
        /// Builds the option from a serialized element; a setting whose tag is absent keeps its
        /// field default, so older XML with fewer tags still loads.
        /// </summary>
        public NcOptOption(XElement src)
        {
            // The Element lookup is repeated inside the branch; when tags are duplicated, the
            // first matching child is used.
            if (src.Element(tag_enable_opt) != null)
                EnableOpt = XmlConvert.ToBoolean(src.Element(tag_enable_opt)!.Value);

            if (src.Element(tag_enable_depth_split) != null)
                EnableDepthSplition = XmlConvert.ToBoolean(src.Element(tag_enable_depth_split)!.Value);

            if (src.Element(tag_enable_feedrate_opt) != null)
                EnableOptFeedrate = XmlConvert.ToBoolean(src.Element(tag_enable_feedrate_opt)!.Value);

            // The pre and post distances, minimum and maximum feedrate and rapid feed have no null
            // check, so these five tags are required: reading Value of a missing element throws.
            ExtendedPreDistance_mm = XmlConvert.ToDouble(src.Element(tag_pre_distance)!.Value);

            ExtendedPostDistance_mm = XmlConvert.ToDouble(src.Element(tag_post_distance)!.Value);

            // bool.Parse accepts "true" or "false" in any letter case but not "1" or "0", which
            // XmlConvert.ToBoolean does accept.
            if (src.Element(tag_enable_interpolation) != null)
                EnableInterpolation = bool.Parse(src.Element(tag_enable_interpolation)!.Value);

            if (src.Element(tag_omit_leading_zero) != null)
                OmitLeadingZero = XmlConvert.ToBoolean(src.Element(tag_omit_leading_zero)!.Value);

            if (src.Element(tag_fr_assignment_ratio) != null)
                FeedrateAssignmentRatio = XmlConvert.ToDouble(src.Element(tag_fr_assignment_ratio)!.Value);

            if (src.Element(tag_min_feed_per_tooth) != null)
                MinFeedPerTooth_mm = XmlConvert.ToDouble(src.Element(tag_min_feed_per_tooth)!.Value);

            if (src.Element(tag_max_feed_per_tooth) != null)
                MaxFeedPerTooth_mm = XmlConvert.ToDouble(src.Element(tag_max_feed_per_tooth)!.Value);

            if (src.Element(tag_enable_src_fr_floor) != null)
                EnableSourceFeedrateFloor = XmlConvert.ToBoolean(src.Element(tag_enable_src_fr_floor)!.Value);

            if (src.Element(tag_src_fr_floor_ratio) != null)
                SourceFeedrateFloorRatio = XmlConvert.ToDouble(src.Element(tag_src_fr_floor_ratio)!.Value);

            // The three feedrate tags hold mm/min values and are assigned through the _mmdmin
            // properties, which convert them to the stored mm/s fields.
            MinFeedrate_mmdmin = XmlConvert.ToDouble(src.Element(tag_min_feedrate)!.Value);

            MaxFeedrate_mmdmin = XmlConvert.ToDouble(src.Element(tag_max_feedrate)!.Value);

            RapidFeed_mmdmin = XmlConvert.ToDouble(src.Element(tag_rapid_feed)!.Value);

            if (src.Element(tag_max_acceleration) != null)
                MaxAcceleration_mmds2 = XmlConvert.ToDouble(src.Element(tag_max_acceleration)!.Value);

            if (src.Element(tag_max_jerk) != null)
                MaxJerk_mmds3 = XmlConvert.ToDouble(src.Element(tag_max_jerk)!.Value);

            if (src.Element(tag_prefered_force) != null)
                PreferedForce_N = XmlConvert.ToDouble(src.Element(tag_prefered_force)!.Value);

            if (src.Element(tag_yielding_safety_factor) != null)
                YieldingSafetyFactor = XmlConvert.ToDouble(src.Element(tag_yielding_safety_factor)!.Value);

            if (src.Element(tag_thermal_yield_safety_factor) != null)
                ThermalYieldSafetyFactor = XmlConvert.ToDouble(src.Element(tag_thermal_yield_safety_factor)!.Value);

            if (src.Element(tag_max_spindle_torque_safety_factor) != null)
                MaxSpindleTorqueSafetyFactor =
                    XmlConvert.ToDouble(src.Element(tag_max_spindle_torque_safety_factor)!.Value);

            if (src.Element(tag_max_spindle_power_safety_factor) != null)
                MaxSpindlePowerSafetyFactor =
                    XmlConvert.ToDouble(src.Element(tag_max_spindle_power_safety_factor)!.Value);

            // The compensation mask is read as a plain integer, so all three compensation flags
            // come from this one tag.
            if (src.Element(tag_EnableCompensationBit) != null)
                CompensationMask =
                    XmlConvert.ToInt32(src.Element(tag_EnableCompensationBit)!.Value);
        }
        /// <summary>
        /// Ignores the directory, file and exhibition arguments; the XML is the same as
        /// ToXElement's.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return ToXElement();
        }

        /// <summary>
        /// Writes every setting as a child element; order differs from the reading constructor,
        /// which looks tags up by name, so order has no effect on loading.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement(XName,
                new XElement(tag_enable_opt, EnableOpt),
                new XElement(tag_enable_feedrate_opt, EnableOptFeedrate),
                new XElement(tag_enable_depth_split, EnableDepthSplition),
                new XElement(tag_pre_distance, ExtendedPreDistance_mm),
                new XElement(tag_post_distance, ExtendedPostDistance_mm),
                new XElement(tag_enable_interpolation, EnableInterpolation),
                new XElement(tag_omit_leading_zero, OmitLeadingZero),
                new XElement(tag_fr_assignment_ratio, FeedrateAssignmentRatio),
                new XElement(tag_min_feed_per_tooth, MinFeedPerTooth_mm),
                new XElement(tag_max_feed_per_tooth, MaxFeedPerTooth_mm),
                new XElement(tag_enable_src_fr_floor, EnableSourceFeedrateFloor),
                new XElement(tag_src_fr_floor_ratio, SourceFeedrateFloorRatio),
                new XElement(tag_min_feedrate, MinFeedrate_mmdmin),
                new XElement(tag_max_feedrate, MaxFeedrate_mmdmin),
                new XElement(tag_rapid_feed, RapidFeed_mmdmin),
                new XElement(tag_max_acceleration, MaxAcceleration_mmds2),
                new XElement(tag_max_jerk, MaxJerk_mmds3),
                new XElement(tag_prefered_force, PreferedForce_N),
                new XElement(tag_yielding_safety_factor, YieldingSafetyFactor),
                new XElement(tag_thermal_yield_safety_factor, ThermalYieldSafetyFactor),
                new XElement(tag_max_spindle_torque_safety_factor, MaxSpindleTorqueSafetyFactor),
                new XElement(tag_max_spindle_power_safety_factor, MaxSpindlePowerSafetyFactor),
                new XElement(tag_EnableCompensationBit, CompensationMask)
            );
        }

        public NcOptOption()
        {
        }

        /// <summary>
        /// Copies each setting; feedrates go through the _mmds properties so the stored values are
        /// copied as they are, without a unit conversion.
        /// </summary>
        public NcOptOption(NcOptOption src)
        {
            EnableOpt = src.EnableOpt;
            EnableOptFeedrate = src.EnableOptFeedrate;
            EnableDepthSplition = src.EnableDepthSplition;
            ExtendedPreDistance_mm = src.ExtendedPreDistance_mm;
            ExtendedPostDistance_mm = src.ExtendedPostDistance_mm;
            EnableInterpolation = src.EnableInterpolation;
            OmitLeadingZero = src.OmitLeadingZero;
            FeedrateAssignmentRatio = src.FeedrateAssignmentRatio;
            MinFeedPerTooth_mm = src.MinFeedPerTooth_mm;
            MaxFeedPerTooth_mm = src.MaxFeedPerTooth_mm;
            EnableSourceFeedrateFloor = src.EnableSourceFeedrateFloor;
            SourceFeedrateFloorRatio = src.SourceFeedrateFloorRatio;
            MinFeedrate_mmds = src.MinFeedrate_mmds;
            MaxFeedrate_mmds = src.MaxFeedrate_mmds;
            RapidFeed_mmds = src.RapidFeed_mmds;
            MaxAcceleration_mmds2 = src.MaxAcceleration_mmds2;
            MaxJerk_mmds3 = src.MaxJerk_mmds3;
            PreferedForce_N = src.PreferedForce_N;
            YieldingSafetyFactor = src.YieldingSafetyFactor;
            ThermalYieldSafetyFactor = src.ThermalYieldSafetyFactor;
            MaxSpindleTorqueSafetyFactor = src.MaxSpindleTorqueSafetyFactor;
            MaxSpindlePowerSafetyFactor = src.MaxSpindlePowerSafetyFactor;
            // When the source has a dictionary, a lambda builds a new Dictionary from it, so later
            // additions to either option do not reach the other; the delegate keys themselves are
            // shared. A null source dictionary leaves this one null through ?. handling.
            preferFuncIndexDictionary =
                src.preferFuncIndexDictionary?.SelfInvoke(_1 => new Dictionary<Func<MillingForceBrief, double>, double>(_1));
            CompensationMask = src.CompensationMask;
        }

        bool enableOpt = true;
        public bool EnableOpt
        {
            get => enableOpt;
            set => enableOpt = value;
        }

        bool enableDepthSplition = true;
        public bool EnableDepthSplition
        {
            get => enableDepthSplition;
            set => enableDepthSplition = value;
        }

        bool enableOptFeedrate = true;
        public bool EnableOptFeedrate
        {
            get => enableOptFeedrate;
            set => enableOptFeedrate = value;
        }

        /// <summary>
        /// Despite its name this field holds a distance in millimetres, default 2, not a flag; the
        /// next field is the same.
        /// </summary>
        double enableExtendedPreDistance = 2;
        public double ExtendedPreDistance_mm
        {
            get => enableExtendedPreDistance;
            set => enableExtendedPreDistance = value;
        }

        double enableExtendedPostDistance = 2;
        public double ExtendedPostDistance_mm
        {
            get => enableExtendedPostDistance;
            set => enableExtendedPostDistance = value;
        }

        bool enableInterpolation = true;
        public bool EnableInterpolation
        {
            get => enableInterpolation;
            set => enableInterpolation = value;
        }

        bool omitLeadingZero = false;
        public bool OmitLeadingZero
        {
            get => omitLeadingZero;
            set => omitLeadingZero = value;
        }

        double feedrateAssignmentRatio = 0.01;
        public double FeedrateAssignmentRatio
        {
            get => feedrateAssignmentRatio;
            set => feedrateAssignmentRatio = value;
        }

        double minFeedPerTooth_mm = 0;
        public double MinFeedPerTooth_mm
        {
            get => minFeedPerTooth_mm;
            set => minFeedPerTooth_mm = value;
        }

        /// <summary>
        /// Defaults to positive infinity, as does the preferred force below.
        /// </summary>
        double maxFeedPerTooth_mm = double.PositiveInfinity;
        public double MaxFeedPerTooth_mm
        {
            get => maxFeedPerTooth_mm;
            set => maxFeedPerTooth_mm = value;
        }

        bool enableSourceFeedrateFloor = false;
        public bool EnableSourceFeedrateFloor
        {
            get => enableSourceFeedrateFloor;
            set => enableSourceFeedrateFloor = value;
        }

        double sourceFeedrateFloorRatio = 0.80;
        public double SourceFeedrateFloorRatio
        {
            get => sourceFeedrateFloorRatio;
            set => sourceFeedrateFloorRatio = value;
        }

        /// <summary>
        /// Feedrate fields are kept in mm/s; defaults are 1 mm/min for the minimum and 20000 mm/min
        /// for the maximum and rapid feed, converted once when the object is created.
        /// </summary>
        double enableMinFeedrate = MathUtil.Convert_mmdmin_To_mmds(1);
        public double MinFeedrate_mmds
        {
            get => enableMinFeedrate;
            set => enableMinFeedrate = value;
        }

        double enableMaxFeedrate = MathUtil.Convert_mmdmin_To_mmds(20000);
        public double MaxFeedrate_mmds
        {
            get => enableMaxFeedrate;
            set => enableMaxFeedrate = value;
        }

        double rapidSpeed = MathUtil.Convert_mmdmin_To_mmds(20000);
        public double RapidFeed_mmds
        {
            get => rapidSpeed;
            set => rapidSpeed = value;
        }

        /// <summary>
        /// Converts on every get and set, so a value set in mm/min and read back may differ
        /// slightly from the input because of floating-point rounding.
        /// </summary>
        public double RapidFeed_mmdmin
        {
            get => MathUtil.Convert_mmds_To_mmdmin(RapidFeed_mmds);
            set => RapidFeed_mmds = MathUtil.Convert_mmdmin_To_mmds(value);
        }

        public double MinFeedrate_mmdmin
        {
            get => MathUtil.Convert_mmds_To_mmdmin(MinFeedrate_mmds);
            set => MinFeedrate_mmds = MathUtil.Convert_mmdmin_To_mmds(value);
        }

        public double MaxFeedrate_mmdmin
        {
            get => MathUtil.Convert_mmds_To_mmdmin(MaxFeedrate_mmds);
            set => MaxFeedrate_mmds = MathUtil.Convert_mmdmin_To_mmds(value);
        }

        double maxAcceralration = 10;
        public double MaxAcceleration_mmds2
        {
            get => maxAcceralration;
            set => maxAcceralration = value;
        }

        double maxJerk = 100;
        public double MaxJerk_mmds3
        {
            get => maxJerk;
            set => maxJerk = value;
        }

        double preferedForce = double.PositiveInfinity;
        public double PreferedForce_N
        {
            get => preferedForce;
            set => preferedForce = value;
        }

        /// <summary>
        /// Defaults to 0, so YieldingUtilizationFactor reads positive infinity (1 / 0) until a
        /// safety factor is set; ThermalYieldSafetyFactor has the same default.
        /// </summary>
        double yieldingSafetyFactor = 0;
        public double YieldingSafetyFactor
        {
            get => yieldingSafetyFactor;
            set => yieldingSafetyFactor = value;
        }

        /// <summary>
        /// Stores nothing of its own: it is the reciprocal of the safety factor, and setting it
        /// replaces the safety factor, e.g. utilization 0.8 gives safety factor 1.25, and
        /// utilization 0 gives infinity.
        /// </summary>
        public double YieldingUtilizationFactor
        {
            get => 1 / YieldingSafetyFactor;
            set => YieldingSafetyFactor = 1 / value;
        }

        double thermalYieldSafetyFactor = 0;
        public double ThermalYieldSafetyFactor
        {
            get => thermalYieldSafetyFactor;
            set => thermalYieldSafetyFactor = value;
        }

        public double ThermalYieldUtilizationFactor
        {
            get => 1 / ThermalYieldSafetyFactor;
            set => ThermalYieldSafetyFactor = 1 / value;
        }

        /// <summary>
        /// Defaults to 1.5, so MaxSpindleTorqueUtilizationFactor reads about 0.667; the spindle
        /// power pair works the same way.
        /// </summary>
        double maxSpindleTorqueSafetyFactor = 1.5;
        public double MaxSpindleTorqueSafetyFactor
        {
            get => maxSpindleTorqueSafetyFactor;
            set => maxSpindleTorqueSafetyFactor = value;
        }

        public double MaxSpindleTorqueUtilizationFactor
        {
            get => 1 / MaxSpindleTorqueSafetyFactor;
            set => MaxSpindleTorqueSafetyFactor = 1 / value;
        }

        double maxSpindlePowerSafetyFactor = 1.5;
        public double MaxSpindlePowerSafetyFactor
        {
            get => maxSpindlePowerSafetyFactor;
            set => maxSpindlePowerSafetyFactor = value;
        }

        public double MaxSpindlePowerUtilizationFactor
        {
            get => 1 / MaxSpindlePowerSafetyFactor;
            set => MaxSpindlePowerSafetyFactor = 1 / value;
        }

        /// <summary>
        /// Created only on demand; null and empty are different states for
        /// IsPreferFuncIndexDictionaryCalled and for Equals.
        /// </summary>
        Dictionary<Func<MillingForceBrief, double>, double>? preferFuncIndexDictionary;
        /// <summary>
        /// True once CallPreferFuncIndexDictionary has run on this option, or when the option was
        /// copied from one that had a dictionary.
        /// </summary>
        public bool IsPreferFuncIndexDictionaryCalled => preferFuncIndexDictionary != null;

        /// <summary>
        /// Returns the live internal dictionary, creating an empty one on the first call; callers
        /// that add entries change this option and its equality with others.
        /// </summary>
        public Dictionary<Func<MillingForceBrief, double>, double>
            CallPreferFuncIndexDictionary()
        {
            var dic = preferFuncIndexDictionary;
            // Uses a local so the field is read once and the same instance is stored and returned.
            if (dic == null)
                preferFuncIndexDictionary = dic = new();

            return dic;
        }

        /// <summary>
        /// 補正時に補正経路処理を行うかどうか。
        /// </summary>
        int enableCompensationBit = 0;

        /// <summary>
        /// 補正時に補正経路処理を行うかどうか。
        /// </summary>
        public int CompensationMask
        {
            get => enableCompensationBit;
            set => enableCompensationBit = value;
        }

        /// <summary>
        /// Each flag is one bit of CompensationMask: 0b001 forward, 0b010 side, 0b100 depth. For
        /// example mask 5 (0b101) reads forward and depth true and side false; setters pass their
        /// bit and the flag to SetMask and store the result.
        /// </summary>
        public bool EnableForwardCompensation
        {
            get => (enableCompensationBit & 0b001) == 0b001;
            set => enableCompensationBit = enableCompensationBit.SetMask(0b001, value);
        }

        public bool EnableSideCompensation
        {
            get => (enableCompensationBit & 0b010) == 0b010;
            set => enableCompensationBit = enableCompensationBit.SetMask(0b010, value);
        }

        /// <summary>
        /// Tests the bit with != 0 instead of comparing to the bit; for a single bit both forms
        /// give the same result.
        /// </summary>
        public bool EnableDepthCompensation
        {
            get => (enableCompensationBit & 0b100) != 0;
            set => enableCompensationBit = enableCompensationBit.SetMask(0b100, value);
        }

        /// <summary>
        /// 複製する。
        /// </summary>
        /// <returns>複製された NC 指令点オプション。</returns>
        public NcOptOption Duplicate() =>
            new(this);
        /// <summary>
        /// An object of another type becomes null through as, so Equals returns false for it.
        /// </summary>
        public override bool Equals(object? obj) =>
            Equals(obj as NcOptOption);

        /// <summary>
        /// Compares every setting with ==; feedrates are compared in stored mm/s, rapid feed
        /// through its converted mm/min value, and the preference dictionaries entry by entry.
        /// </summary>
        public bool Equals(NcOptOption? other)
           => other is not null &&
               this.EnableOpt == other.EnableOpt &&
               this.EnableDepthSplition == other.EnableDepthSplition &&
               this.EnableOptFeedrate == other.EnableOptFeedrate &&
               this.ExtendedPreDistance_mm == other.ExtendedPreDistance_mm &&
               this.ExtendedPostDistance_mm == other.ExtendedPostDistance_mm &&
               this.EnableInterpolation == other.EnableInterpolation &&
               this.OmitLeadingZero == other.OmitLeadingZero &&
               this.FeedrateAssignmentRatio == other.FeedrateAssignmentRatio &&
               this.MinFeedPerTooth_mm == other.MinFeedPerTooth_mm &&
               this.MaxFeedPerTooth_mm == other.MaxFeedPerTooth_mm &&
               this.EnableSourceFeedrateFloor == other.EnableSourceFeedrateFloor &&
               this.SourceFeedrateFloorRatio == other.SourceFeedrateFloorRatio &&
               this.MinFeedrate_mmds == other.MinFeedrate_mmds &&
               this.MaxFeedrate_mmds == other.MaxFeedrate_mmds &&
               this.RapidFeed_mmdmin == other.RapidFeed_mmdmin &&
               this.MaxAcceleration_mmds2 == other.MaxAcceleration_mmds2 &&
               this.MaxJerk_mmds3 == other.MaxJerk_mmds3 &&
               this.PreferedForce_N == other.PreferedForce_N &&
               this.YieldingSafetyFactor == other.YieldingSafetyFactor &&
               this.ThermalYieldSafetyFactor == other.ThermalYieldSafetyFactor &&
               this.MaxSpindleTorqueSafetyFactor == other.MaxSpindleTorqueSafetyFactor &&
               this.MaxSpindlePowerSafetyFactor == other.MaxSpindlePowerSafetyFactor &&
               DictionariesEqual(
                   this.preferFuncIndexDictionary,
                   other.preferFuncIndexDictionary) &&
               this.CompensationMask == other.CompensationMask;

        /// <summary>
        /// Two dictionaries match when both are the same instance (including both null), or when
        /// both exist with the same count and every left key is found on the right with an equal
        /// value.
        /// </summary>
        static bool DictionariesEqual(
            Dictionary<Func<MillingForceBrief, double>, double>? left,
            Dictionary<Func<MillingForceBrief, double>, double>? right)
        {
            // Also covers the case where both options have never created a dictionary.
            if (ReferenceEquals(left, right))
                return true;

            // A null dictionary never matches an existing one, even if empty: an option that
            // called CallPreferFuncIndexDictionary once differs from a fresh copy made before that
            // call.
            if (left == null || right == null || left.Count != right.Count)
                return false;

            // Keys are delegates, looked up with the default delegate equality, so an equal entry
            // needs a delegate with the same target and method, not just the same behaviour.
            foreach (var pair in left)
            {
                if (!right.TryGetValue(pair.Key, out var rightValue) ||
                    pair.Value != rightValue)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// HashCode.Combine takes at most eight values, so the settings are hashed in four groups
        /// and the group hashes combined; the preference dictionary is left out, which keeps equal
        /// options at equal hashes since Equals checks it separately.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(
                HashCode.Combine(
                this.EnableOpt,
                this.EnableDepthSplition,
                this.EnableOptFeedrate,
                this.ExtendedPreDistance_mm,
                this.ExtendedPostDistance_mm,
                this.EnableInterpolation,
                this.FeedrateAssignmentRatio,
                this.OmitLeadingZero),
                HashCode.Combine(
                this.MinFeedPerTooth_mm,
                this.MaxFeedPerTooth_mm,
                this.MinFeedrate_mmds,
                this.MaxFeedrate_mmds,
                this.RapidFeed_mmdmin,
                this.MaxAcceleration_mmds2),
                HashCode.Combine(
                this.MaxJerk_mmds3,
                this.PreferedForce_N,
                this.YieldingSafetyFactor,
                this.ThermalYieldSafetyFactor,
                this.MaxSpindleTorqueSafetyFactor,
                this.MaxSpindlePowerSafetyFactor),
                HashCode.Combine(
                this.CompensationMask,
                this.EnableSourceFeedrateFloor,
                this.SourceFeedrateFloorRatio));
    }
}
