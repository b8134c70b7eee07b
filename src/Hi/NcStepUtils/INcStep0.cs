/*
 * One NC step with a settable index, work time, duration, tool id, spindle direction, feedrate and
 * speed, and axis positions read by string key.
 */
using Hi.Common.CsvUtils;
using Hi.Common.FileLines;
using DrameLio;
using System;
using System.Runtime.CompilerServices;
using System.Xml.Schema;

namespace Hi.NcStepUtils
{
    public interface INcStep0 : IGetNcStep0, IGetFeedrate, IGetSpindleSpeed, IGetCsvDictionary, IFileLineIndex, IGetFileLineIndex, IFileLine
    {
        int StepIndex { get; set; }
        TimeSpan WorkTime { get; }
        double StepDuration_s { get; }
        int ToolId { get; }
        SpindleDirection SpindleDirection { get; }
        double Feedrate_mmds { get; }
        double SpindleSpeed_radds { get; }
        /// <summary>
        /// NcStepUtil.GetMcXyzabc calls this with the X, Y, Z, A, B and C keys when the step has no
        /// XYZABC getter of its own.
        /// </summary>
        double GetAxisPos(string key);
    }
}
