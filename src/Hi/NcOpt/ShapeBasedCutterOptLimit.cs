/*
 * Bounds feed per tooth for toolpath optimization. The minimum is a stored value. The maximum is
 * derived from flute count, radius and radial relief angle, which are read through delegates, then
 * divided by the safety factor and cached. XML loading chains to the cutter-based constructor and
 * then overrides only the two stored settings, and MakeXmlSource writes back just those two, so
 * the delegates are never serialized. Changing the delegates or SafetyFactor leaves the cached
 * maximum stale until ClearCache runs.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Milling;
using Hi.Milling.Cutters;
using System;
using System.Xml;

namespace Hi.NcOpt
{
    public partial class ShapeBasedCutterOptLimit : IFeedPerToothOptLimit, IMakeXmlSource, IDuplicate, IClearCache
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // TryAdd keeps any generator already registered under this name, and this generator
            // takes the cutter from the first resource argument.
            factory.Generators.TryAdd(XName, (e, d, p, pr, r) =>
                new ShapeBasedCutterOptLimit(e, d, r[0] as MillingCutter));
        }

        public static string XName { get; } = nameof(ShapeBasedCutterOptLimit);

        public ShapeBasedCutterOptLimit(System.Xml.Linq.XElement src, string baseDirectory, MillingCutter cutter) :
            this(cutter)
        {
            // A missing element keeps the defaults, 1.1 for SafetyFactor and 0 for the minimum.
            if (src.Element(nameof(SafetyFactor)) != null)
            {
                SafetyFactor = XmlConvert.ToDouble(
                    src.Element(nameof(SafetyFactor)).Value);
            }

            if (src.Element(nameof(MinFeedPerTooth_mm)) != null)
            {
                MinFeedPerTooth_mm = XmlConvert.ToDouble(
                    src.Element(nameof(MinFeedPerTooth_mm)).Value);
            }
        }

        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var result = new System.Xml.Linq.XElement(XName,
                new System.Xml.Linq.XElement(nameof(SafetyFactor), SafetyFactor),
                    new System.Xml.Linq.XElement(nameof(MinFeedPerTooth_mm), MinFeedPerTooth_mm));

            return result;
        }

        public object Duplicate(params object[] res)
        {
            return new ShapeBasedCutterOptLimit(res[0] as MillingCutter)
            {
                SafetyFactor = SafetyFactor,
                MinFeedPerTooth_mm = MinFeedPerTooth_mm,
            };
        }

        private double _SafetyFactor = 1.1;

        public ShapeBasedCutterOptLimit(MillingCutter cutter)
            : this(() => cutter?.GetFluteNum() ?? 0, () => cutter?.EffectiveCuttingDiameter_mm / 2 ?? double.NaN, () => cutter?.ReliefAngle_rad ?? double.NaN) { }

        public ShapeBasedCutterOptLimit(
            Func<int> fluteNumFunc,
            Func<double> radiusFunc_mm,
            Func<double> radialReliefAngleFunc_rad)
        {
            FluteNumFunc = fluteNumFunc;
            RadiusFunc_mm = radiusFunc_mm;
            RadialReliefAngleFunc_rad = radialReliefAngleFunc_rad;
        }

        public Func<int> FluteNumFunc { get; set; }

        public Func<double> RadiusFunc_mm { get; set; }

        public Func<double> RadialReliefAngleFunc_rad { get; set; }

        public int FluteNum => FluteNumFunc?.Invoke() ?? 0;

        public double Radius_mm => RadiusFunc_mm?.Invoke() ?? double.NaN;

        public double RadialReliefAngle_rad => RadialReliefAngleFunc_rad?.Invoke() ?? double.NaN;

        public double SafetyFactor
        {
            get => _SafetyFactor;
            set
            {
                _SafetyFactor = value;
            }
        }

        private double _MinFeedPerTooth_mm = 0;

        public double MinFeedPerTooth_mm
        {
            get => _MinFeedPerTooth_mm;
            set
            {
                _MinFeedPerTooth_mm = value;
            }
        }

        public double GetMinFeedPerTooth_mm()
        {
            return MinFeedPerTooth_mm;
        }

        public double GetMaxFeedPerTooth_mm()
        {
            // Example: a relief of 0.1 rad, a radius of 5 mm, 4 flutes and a factor of 1.1 give
            // 0.1003 × 31.42 / 4.4 ≈ 0.716 mm. Without a flute delegate FluteNum is 0, so the
            // result is infinity or NaN, and that is cached like any other value.
            return _MaxFeedPerTooth_mm ??= Math.Tan(RadialReliefAngle_rad) * Radius_mm * 2 * Math.PI / (FluteNum * SafetyFactor);
        }

        private double? _MaxFeedPerTooth_mm = null;

        /// <summary>
        /// Recomputes at once, so the delegates are invoked here rather than on the next query.
        /// </summary>
        public void ClearCache()
        {
            _MaxFeedPerTooth_mm = null;
            GetMaxFeedPerTooth_mm();
        }
    }
}
