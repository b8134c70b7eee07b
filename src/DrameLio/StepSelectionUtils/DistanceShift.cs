/*
 * Moves a step index along a cutter-location strip until the summed straight-line distance between
 * consecutive programmed points reaches a set number of millimetres. It moves forward when the
 * value is positive and backward when it is negative, and it stores the value as an XML element.
 */
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace DrameLio.StepSelectionUtils
{
    public class DistanceShift : IStepShift, Common.XmlUtils.IMakeXmlSource
    {
        /// <summary>
        /// A null factory falls back to the default one.
        /// </summary>
        public static void Reg(Common.XmlUtils.XFactory? factory = default)
        {
            if (factory is null)
                factory = Common.XmlUtils.XFactory.Default;

            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new DistanceShift(src));
        }

        public static string XName => @"DistanceShift";

        /// <summary>
        /// The value is parsed with XmlConvert, so it must be in invariant XML number form, and a
        /// missing child element throws.
        /// </summary>
        public DistanceShift(XElement src)
        {
            this.DistanceShift_mm = XmlConvert.ToDouble(src.Element(@"DistanceShift_mm").Value);
        }

        /// <summary>
        /// Writes the same element the XML constructor reads, so the value round-trips.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(
                XName,
                new XElement(@"DistanceShift_mm", DistanceShift_mm)
                );
        }

        public DistanceShift(double distanceShift_mm)
        { this.DistanceShift_mm = distanceShift_mm; }

        /// <summary>
        /// 何mm移動すべきかを指します。
        /// 移動方向は、正の場合は行程の進行方向、負の場合は行程の後退方向へ移動します。
        /// </summary>
        private double pv;
        public double DistanceShift_mm
        {
            get => pv;
            set => pv = value;
        }
        public int GetShiftedStepIndex(ClStrip host, int originalStepIndex)
        {
            // Out-of-range input, including the -1 from a failed touch search, stays -1.
            if (originalStepIndex < 0 ||
                originalStepIndex >= host.StripPoses.Count)
                return -1;

            var prevPose = host.StripPoses[originalStepIndex].ProgramCl;
            double distance = 0;
            if (DistanceShift_mm == 0)
            {
                return originalStepIndex;
            }
            if (DistanceShift_mm > 0)
            {
                for (var stepIndex = originalStepIndex; stepIndex < host.StripPoses.Count; stepIndex++)
                {
                    var nowPose = host.StripPoses[stepIndex].ProgramCl;
                    // The first pass adds zero. Example: from step 5 with points 1 mm apart and a
                    // 1.5 mm shift, the sums are 0, 1 and 2, so step 7 is returned.
                    distance += (nowPose.Point - prevPose.Point).Length;
                    prevPose = nowPose;

                    if (distance >= DistanceShift_mm)
                        return stepIndex;
                }
                // Clamps to the last step when the path ends before the distance is reached.
                return host.StripPoses.Count - 1;
            }

            // The backward walk compares the summed distance with the shift's magnitude and clamps
            // to step 0.
            for (var stepIndex = originalStepIndex; stepIndex >= 0; stepIndex--)
            {
                var nowPose = host.StripPoses[stepIndex].ProgramCl;
                distance += (nowPose.Point - prevPose.Point).Length;
                prevPose = nowPose;

                if (distance >= -DistanceShift_mm)
                    return stepIndex;
            }
            return 0;
        }
    }
}
