/*
 * Picks a target step index on a cutter-location strip by walking from a given step, forward or
 * backward, until a step's end timecode differs from the starting step's by more than the
 * configured span. The XML constructor and MakeXmlSource use the same two child elements,
 * IsBackward and ShiftTimeSpan. Reg adds the XML constructor to a factory under XName so saved
 * settings can be rebuilt.
 */
using Hi.Common.XmlUtils;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DrameLio.StepSelectionUtils
{
    /// <summary>
    /// Shift machining steps considering their End timecodes.
    /// </summary>
    public class TimeShift : IStepShift, IMakeXmlSource
    {
        /// <summary>
        /// Registers this step shift method to an <see cref="XFactory"/>.
        /// </summary>
        /// <param name="factory">Target <see cref="XFactory"/>.</param>
        public static void Reg(XFactory factory = null)
        {
            // A null factory falls back to XFactory.Default.
            if (factory is null) factory = XFactory.Default;

            // TryAdd keeps any generator already registered under this name. The delegate ignores
            // the directories, progress and extra parameters and reads only the element.
            factory.Generators.TryAdd(XName,
                delegate (XElement src, string baseDir, string relDir, IProgress<Common.Messages.IMessage> progress, object[] additionalParam)
                {
                    return new TimeShift(src);
                });
        }
        /// <summary>
        /// Name for XML serialization.
        /// </summary>
        public static string XName => nameof(TimeShift);

        /// <summary>
        /// Constructor, loads source XML.
        /// </summary>
        /// <param name="src">Source XML element.</param>
        public TimeShift(XElement src)
        {
            // Both child elements must be present. A missing one makes Element return null, and
            // reading Value then throws.
            IsBackward = System.Xml.XmlConvert.ToBoolean(
                src.Element(nameof(IsBackward)).Value);

            ShiftTimeSpan = System.Xml.XmlConvert.ToTimeSpan(
                src.Element(nameof(ShiftTimeSpan)).Value);
        }
        /// <summary>
        /// Makes XML element to save.
        /// </summary>
        /// <param name="baseDirectory">Base directory.</param>
        /// <param name="relFile">Relative file name.</param>
        /// <param name="exhibitionOnly">If true, xml source will be exhibition only.</param>
        /// <returns></returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Writes the same child element names that the XML constructor reads.
            return new XElement(XName, 
                new XElement(nameof(IsBackward), IsBackward),
                new XElement(nameof(ShiftTimeSpan), ShiftTimeSpan));
        }

        /// <summary>
        /// Constructor, sets shift timespan value and direction.
        /// </summary>
        /// <param name="timeShift"></param>
        /// <param name="isBackward"></param>
        public TimeShift(TimeSpan timeShift, bool isBackward)
        {
            ShiftTimeSpan = timeShift;
            IsBackward = isBackward;
        }

        private TimeSpan shiftTimeSpan;
        /// <summary>
        /// Shifting timespan.
        /// </summary>
        public TimeSpan ShiftTimeSpan
        {
            get => shiftTimeSpan;
            set => shiftTimeSpan = value;
        }
        
        private bool isBackward;
        /// <summary>
        /// Shifting direction.<para/>
        /// True: backward; False: forward (default).
        /// </summary>
        public bool IsBackward
        {
            get => isBackward;
            set => isBackward = value;
        }

        /// <summary>
        /// Returns null when the pose's State is not a MachiningStep. An index outside StripPoses
        /// throws.
        /// </summary>
        static MachiningStep GetAt(ClStrip host, int at)
            => host.StripPoses[at].State as MachiningStep;

        /// <summary>
        /// Gets computed index to which the step should be shifted.
        /// </summary>
        /// <param name="host">Destination CL strip.</param>
        /// <param name="originalStepIndex">Original step index.</param>
        /// <returns>Computed step index. Returns -1 if the computation is failed.</returns>
        public int GetShiftedStepIndex(ClStrip host, int originalStepIndex)
        {
            // Gives -1 when the index is out of range or the step there is not a MachiningStep.
            if (originalStepIndex >= 0 && originalStepIndex < host.StripPoses.Count)
            {
                var originalStep = GetAt(host, originalStepIndex);

                if (originalStep != null)
                {
                    var originalEndTimecode = originalStep.MachineMotionStep.EndTimecode;
                    // If no step passes the span, the result is the last MachiningStep visited, so
                    // a scan that runs out ends at the strip's edge rather than failing.
                    int lastIndex = originalStepIndex;

                    if (!IsBackward)
                    {
                        // The scan includes the original step, where dt is zero. A negative
                        // ShiftTimeSpan therefore returns the original index at once.
                        for (int i = originalStepIndex; i < host.StripPoses.Count; i++)
                        {
                            var consideringStep = GetAt(host, i);
                            if (consideringStep != null)
                            {
                                // Example: the original step ends at 10 s with a 5 s span, and the
                                // later steps end at 12, 15 and 16 s. dt is 2, 5 and 6. Since 5 is
                                // not greater than 5, the step ending at 16 s is chosen.
                                var dt = consideringStep.MachineMotionStep.EndTimecode - originalEndTimecode;

                                if (dt > ShiftTimeSpan)
                                {
                                    return i;
                                }
                                else lastIndex = i;
                            }
                        }

                        return lastIndex;
                    }
                    else
                    {
                        // The backward scan stops at host.FirstStepIndexLowerBound, inclusive,
                        // instead of index 0.
                        var lowerBound = host.FirstStepIndexLowerBound;
                        for (int i = originalStepIndex; i >= lowerBound; i--)
                        {
                            var consideringStep = GetAt(host, i);
                            if (consideringStep != null)
                            {
                                // The operands are reversed so that dt grows positive as the scan
                                // moves to earlier steps.
                                var dt = originalEndTimecode - consideringStep.MachineMotionStep.EndTimecode;

                                if (dt > ShiftTimeSpan)
                                {
                                    return i;
                                }
                                else lastIndex = i;
                            }
                        }

                        // Non-MachiningStep poses are skipped without updating lastIndex, so the
                        // result is always a MachiningStep index.
                        return lastIndex;
                    }
                }
            }

            return -1;
        }
    }
}
