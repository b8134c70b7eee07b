/*
 * Holds minimum and maximum feed per spindle cycle and returns them as feed per tooth by dividing
 * by the flute count of a milling cutter. The flute count comes from a function that is called
 * whenever a per-tooth value is computed, so it follows the cutter bound at load or copy time. The
 * per-tooth results are cached and stay fixed until ClearCache recomputes them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using App.Localization;
using Hi.Milling.Cutters;
using Hi.Common.XmlUtils;
using Hi.Common;
using Hi.Common.Messages;

namespace Hi.NcOpt
{
    /// <summary>
    /// Feed limit per spindle cycle, converted to feed per tooth by the flute number of the cutter.
    /// </summary>
    public class FixedFeedPerCycleOptLimit : IFeedPerToothOptLimit, IMakeXmlSource, IDuplicate, IClearCache, IToXElement
    {
        public static void Reg(XFactory
                factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }

            // All three names use the same generator; the last argument array must have at least
            // one element, and if that element is not a MillingCutter the flute count is 0.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new FixedFeedPerCycleOptLimit(d, e, h[0] as MillingCutter));
            factory.Generators.TryAdd(StringTable.GetString2425(), (d, e, f, g, h) => new FixedFeedPerCycleOptLimit(d, e, h[0] as MillingCutter));
            factory.Generators.TryAdd(StringTable.GetString2428(), (d, e, f, g, h) => new FixedFeedPerCycleOptLimit(d, e, h[0] as MillingCutter));
        }

        public static string XName { get { return "FixedFeedPerCycleOptLimit"; } }

        public FixedFeedPerCycleOptLimit(XElement src, string baseDirectory, MillingCutter cutter)
        {
            // The lambda captures the cutter, so its flute count is read when a per-tooth value is
            // computed, not when the XML is loaded.
            this.FluteNumFunc = () => cutter?.Fluting?.GetFluteNum() ?? 0;
            MinFeedPerCycle_mm =
                XmlConvert.ToDouble(src.Element("MinFeedPerCycle_mm").Value);
            MaxFeedPerCycle_mm =
                XmlConvert.ToDouble(src.Element("MaxFeedPerCycle_mm").Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return ToXElement();
        }

        /// <summary>
        /// Only the per-cycle values are written; per-tooth values depend on the cutter and are not
        /// saved.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement(XName,
                new XElement("MinFeedPerCycle_mm", MinFeedPerCycle_mm),
                new XElement("MaxFeedPerCycle_mm", MaxFeedPerCycle_mm)
            );        
        }
        public object Duplicate(params object[] res)
        {
            // The copy takes its flute count from a MillingCutter in res[0], so it can be bound to
            // a different cutter than the original; res must have at least one element.
            FixedFeedPerCycleOptLimit fixedFeedPerTooth = new FixedFeedPerCycleOptLimit(() => (res[0] as MillingCutter)?.Fluting?.GetFluteNum() ?? 0, this.MaxFeedPerCycle_mm);
            // The constructor only sets the maximum, so the minimum is copied here.
            fixedFeedPerTooth.MinFeedPerCycle_mm = this.MinFeedPerCycle_mm;
            return fixedFeedPerTooth;
        }

        private Func<int> fluteNumFunc;
        private Func<int> FluteNumFunc
        {
            get { return fluteNumFunc; }
            set { fluteNumFunc = value; }
        }

        public FixedFeedPerCycleOptLimit(Func<int> fluteNumFunc, double maxFeedPerCycle_mm)
        {
            this.FluteNumFunc = fluteNumFunc;
            this.MaxFeedPerCycle_mm = maxFeedPerCycle_mm;
        }



        /// <summary>
        /// Returns 0 when no flute count function is set.
        /// </summary>
        public int FluteNum => FluteNumFunc?.Invoke() ?? 0;
        private double minFeedPerCycle_mm;
        public double MinFeedPerCycle_mm
        {
            get { return minFeedPerCycle_mm; }
            set { minFeedPerCycle_mm = value; }
        }

        private double maxFeedPerCycle_mm;
        public double MaxFeedPerCycle_mm
        {
            get { return maxFeedPerCycle_mm; }
            set { maxFeedPerCycle_mm = value; }
        }


        /// <summary>
        /// Null means the per-tooth value has not been computed yet; changing the per-cycle limits
        /// or the cutter does not reset it, so ClearCache must be called.
        /// </summary>
        private double? minFeedPerTooth_mm;
        private double? maxFeedPerTooth_mm;
        public double GetMinFeedPerTooth_mm()
        {
            var d = this.minFeedPerTooth_mm;
            // Example: 0.4 mm per cycle with 4 flutes gives 0.1 mm per tooth; with a flute count
            // of 0 the double division gives infinity, or NaN when the feed is also 0.
            if (d == null)
            {
                // FeedPerCycle->FeedPerTooth
                double value = MinFeedPerCycle_mm / FluteNum;
                this.minFeedPerTooth_mm = value;
                return value;
            }
            return d.Value;
        }

        public double GetMaxFeedPerTooth_mm()
        {
            var d = this.maxFeedPerTooth_mm;
            if (d == null)
            {
                // Same conversion as the minimum, for example 1.2 mm per cycle over 3 flutes gives
                // 0.4 mm per tooth.
                double value = MaxFeedPerCycle_mm / FluteNum;
                this.maxFeedPerTooth_mm = value;
                return value;
            }
            return d.Value;
        }

        /// <summary>
        /// Each value is reset and recomputed at once, so after this call both caches hold values
        /// from the current per-cycle limits and flute count.
        /// </summary>
        public void ClearCache()
        {
            this.minFeedPerTooth_mm = null;
            this.GetMinFeedPerTooth_mm();
            this.maxFeedPerTooth_mm = null;
            this.GetMaxFeedPerTooth_mm();
        }
    }

}
