/*
 * Holds per-cutter limits for feed optimization: an on/off switch, a yielding safety factor, a
 * flag for the minimum uncut chip thickness limit, and lower and upper feed per tooth in
 * millimetres. The static constructor registers a builder with XFactory under three element names.
 * Each builder calls the XML constructor, which fills only the settings whose child elements
 * exist. ToXElement writes all five settings under XName, so the written element reads back into
 * equal values. Duplicate copies the same five settings into a new instance.
 */
using System.Xml;
using System.Xml.Linq;

using Hi.Geom.EucCrvs;
using Hi.Geom.EucPlnMsh;
using Hi.Milling.Cutters;
using Hi.Milling.Extents;
using Hi.Milling.NcMaths;
using Hi.NcOpt.CuttingForces;
using Hi.Geom.EucGmsh;
using Hi.Common;
using Hi.Common.XmlUtils;
using sa;

namespace Hi.NcOpt
{
    /// <summary>
    /// Combines the feed per tooth limit contract with XML output and duplication, and adds only
    /// the switch that turns optimization on or off.
    /// </summary>
    public interface ICutterOptLimit : IMakeXmlSource, IFeedPerToothOptLimit, IDuplicate
    {
        /// <summary>
        /// 工具の送り速度最適化を行うかどうかを取得または設定する。
        /// </summary>
        bool EnableOpt { get; set; }
    }

    /// <summary>
    /// All state is five plain fields with defaults: optimization on, safety factor 3, chip
    /// thickness limit on, and feed per tooth from 0 to 999 mm.
    /// </summary>
    public class MillingCutterOptLimit : IMakeXmlSource, ICutterOptLimit, IClearCache, IToXElement
    {
        #region IO
        /// <summary>
        /// Reads the XName of four other limit types before registering this type's builders.
        /// </summary>
        static MillingCutterOptLimit()
        {
            string sx0 = FixedFeedPerToothOptLimit.XName;
            string sx1 = FixedFeedPerCycleOptLimit.XName;
            string sx4 = ShapeBasedCutterOptLimit.XName;
            string sx5 = CuttingVelocityOptLimit.XName;

            // All three registrations build this same type and pass res[0] as the cutter, so
            // callers must supply at least one resource; a res[0] of another type arrives as null.
            XFactory.Regs.Add(XName,
                delegate (XElement src, string baseDirectory, string relFile, object[] res)
                {
                    return new MillingCutterOptLimit(src, baseDirectory, relFile, res[0] as MillingCutter);
                });
            XFactory.Regs.Add(xg.Fi(),
                delegate (XElement src, string baseDirectory, string relFile, object[] res)
                {
                    return new MillingCutterOptLimit(src, baseDirectory, relFile, res[0] as MillingCutter);
                });
            XFactory.Regs.Add(xg.FJ(),
                delegate (XElement src, string baseDirectory, string relFile, object[] res)
                {
                    return new MillingCutterOptLimit(src, baseDirectory, relFile, res[0] as MillingCutter);
                });
        }
        public static string XName { get { return xg.Fj(); } }
        #region コンストラクタ
        /// <summary>
        /// Each setting is optional: a missing child element leaves the field at its default, while
        /// text that XmlConvert cannot parse throws a FormatException.
        /// </summary>
        public MillingCutterOptLimit(XElement src, string baseDirectory, string relFile, MillingCutter cutter)
        {
            if (src.Element(xg.BE()) != null)
                EnableOpt = XmlConvert.ToBoolean(src.Element(xg.BE()).Value);
            // The utilization factor is the reciprocal of this value: a safety factor of 3 reads
            // as a utilization of about 0.333, and setting utilization to 0.5 stores 2.
            if (src.Element(xg.Bl()) != null)
                YieldingSafetyFactor = XmlConvert.ToDouble(src.Element(xg.Bl()).Value);
            if (src.Element(xg.FK()) != null)
                EnableLimitByMinimumUncutChipThickness = XmlConvert.ToBoolean(src.Element(xg.FK()).Value);
            if (src.Element(xg.Bh()) != null)
                MinFeedPerTooth_mm = XmlConvert.ToDouble(src.Element(xg.Bh()).Value);
            if (src.Element(xg.BI()) != null)
                MaxFeedPerTooth_mm = XmlConvert.ToDouble(src.Element(xg.BI()).Value);
        }
        public MillingCutterOptLimit()
        {
        }
        /// <summary>
        /// Ignores its directory, file and exhibition arguments and returns the same element as
        /// ToXElement.
        /// </summary>
        public XElement MakeXmlSource(
           string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return ToXElement();
        }
        /// <summary>
        /// XElement writes bool and double content in XML schema form, such as "true" or "3", which
        /// is the form the XmlConvert calls in the XML constructor parse.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement(XName,
                // 送り速度最適化をするかどうか
                new XElement(xg.BE(), EnableOpt),
                // わん曲変形の降伏応力に対する安全率
                new XElement(xg.Bl(), YieldingSafetyFactor),
                // 最少切りくず厚みの条件を考慮するかどうか
                new XElement(xg.FK(), EnableLimitByMinimumUncutChipThickness),
                // 送り量の最小値
                new XElement(xg.Bh(), MinFeedPerTooth_mm),
                // 送り量の最大値
                new XElement(xg.BI(), MaxFeedPerTooth_mm));
        }
        #endregion コンストラクタ

        #region IDuplicate メンバ
        public object Duplicate(params object[] res)
        {
            // Indexing res needs at least one argument, so a call with no arguments throws
            // IndexOutOfRangeException before any copy is made.
            _ = res[0];
            // The copy shares nothing with this instance, because every copied member is a bool or
            // a double.
            var opt = new MillingCutterOptLimit
            {
                EnableOpt = this.EnableOpt,
                YieldingSafetyFactor = this.YieldingSafetyFactor,
                EnableLimitByMinimumUncutChipThickness = EnableLimitByMinimumUncutChipThickness,
                MinFeedPerTooth_mm = MinFeedPerTooth_mm,
                MaxFeedPerTooth_mm = MaxFeedPerTooth_mm,
            };
            return opt;
        }
        #endregion
        #endregion IO

        #region 送り速度最適化
        /// <summary>
        /// 工具の送り速度最適化を行うかどうかを取得または設定する。
        /// </summary>
        bool enableOpt = true;
        /// <summary>
        /// 工具の送り速度最適化を行うかどうかを取得または設定する。
        /// </summary>
        public bool EnableOpt { get { return enableOpt; } set { enableOpt = value; } }
        #endregion

        #region 工具わん曲変形
        /// <summary>
        /// 工具わん曲変形の降伏安全率を取得または設定する。
        /// </summary>
        double yieldingSafetyFactor = 3;
        /// <summary>
        /// 工具わん曲変形の降伏安全率を取得または設定する。
        /// </summary>
        public double YieldingSafetyFactor { get { return yieldingSafetyFactor; } set { yieldingSafetyFactor = value; } }
        /// <summary>
        /// 工具わん曲変形の降伏利用率を取得または設定する。
        /// </summary>
        public double YieldingUtilizationFactor { get { return 1 / YieldingSafetyFactor; } set { YieldingSafetyFactor = 1 / value; } }
        #endregion

        #region 送り量の下下限と上限の条件
        /// <summary>
        /// 最小切りくず厚さから求められる送りの制限を行うかどうかを取得または設定する。
        /// </summary>
        bool enableLimitByMinimumUncutChipThickness = true;
        /// <summary>
        /// 送り量の下限値[mm]を取得または設定する。
        /// </summary>
        double minFeedPerTooth_mm = 0;
        /// <summary>
        /// 最小切りくず厚さから求められる送りの制限を行うかどうかを取得または設定する。
        /// </summary>
        public bool EnableLimitByMinimumUncutChipThickness
        {
            get { return enableLimitByMinimumUncutChipThickness; }
            set { enableLimitByMinimumUncutChipThickness = value; }
        }
        /// <summary>
        /// 送り量の下限値[mm]を取得または設定する。
        /// </summary>
        public double MinFeedPerTooth_mm { get { return minFeedPerTooth_mm; } set { minFeedPerTooth_mm = value; } }
        /// <summary>
        /// 送り量の最大上限[mm]を取得または設定する。
        /// </summary>
        double maxFeedPerTooth_mm = 999;
        /// <summary>
        /// 送り量の最大上限[mm]を取得または設定する。
        /// </summary>
        public double MaxFeedPerTooth_mm { get { return maxFeedPerTooth_mm; } set { maxFeedPerTooth_mm = value; } }
        /// <summary>
        /// 送り量の下限値[mm]を取得する。
        /// </summary>
        public double GetMinFeedPerTooth_mm()
        {
            // Returns the stored value without clamping, and nothing checks that the lower limit
            // stays at or below the upper one.
            return MinFeedPerTooth_mm;
        }
        /// <summary>
        /// 送り量の上限値[mm]を取得する。
        /// </summary>
        public double GetMaxFeedPerTooth_mm()
        {
            return MaxFeedPerTooth_mm;
        }
        #endregion

        #region キャッシュ
        /// <summary>
        /// Every field is a directly set value with nothing derived or cached, so there is nothing
        /// to reset.
        /// </summary>
        public void ClearCache()
        {
        }
        #endregion
    }
}
