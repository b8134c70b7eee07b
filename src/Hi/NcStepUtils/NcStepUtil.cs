/*
 * Extension helpers that turn an INcStep0 into numbers and CSV text. GetGeneralCsvDictionary and
 * GetGeneralQuantityByKey read the same general fields under the same keys. Both then consult
 * optional milling geometry, milling force and physics data, found through type checks on the
 * step, so a step gains extra columns just by implementing those getter interfaces. The dictionary
 * merges every source that is present, with later ones overwriting earlier ones, while the
 * quantity lookup stops at the first non-NaN answer. GetMcXyzabc and GetFeedPerCycle_mm are
 * separate single-value helpers.
 */
using Hi.Common.CsvUtils;
using Hi.Common.FileLines;
using Hi.Geom;
using DrameLio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hi.NcStepUtils
{
    public static partial class NcStepUtil
    {
        public const string Tag__Cl_X = "CL.X";
        public const string Tag__Cl_Y = "CL.Y";
        public const string Tag__Cl_Z = "CL.Z";
        public const string Tag__Cl_A = "CL.A";
        public const string Tag__Cl_B = "CL.B";
        public const string Tag__Cl_C = "CL.C";

        /// <summary>
        /// GetGeneralCsvDictionary writes the Feedrate_mmdmin and SpindleSpeed_rpm keys, and
        /// GetGeneralQuantityByKey reads those same keys.
        /// </summary>
        public const string Tag__Feedrate_mmdmin = "Feedrate_mmdmin";
        public const string Tag__SpindleSpeed_rpm = "SpindleSpeed_rpm";
        public const string Tag__ActualFeedrate_mmdmin = "ActualFeedrate_mmdmin";
        public const string Tag__ActualSpindleSpeed_rpm = "ActualSpindleSpeed_rpm";
        public const string Tag__CodeFeedrate_mmdmin = "CodeFeedrate_mmdmin";
        public const string Tag__CodeSpindleSpeed_rpm = "CodeSpindleSpeed_rpm";
        /// <summary>
        /// Key for the spindle cycle period, taken from GetSpindleCyclePeriod_s in both the
        /// dictionary and the quantity lookup.
        /// </summary>
        public const string Tag__CyclePeriod_s = "CyclePeriod_s";

        /// <summary>
        /// Divides GetFeedrate_mmdmin by GetSpindleSpeed_rpm, so 1200 and 6000 give 0.2. A zero
        /// spindle speed gives infinity, or NaN if the feedrate is also zero, because double
        /// division does not throw.
        /// </summary>
        public static double GetFeedPerCycle_mm(this INcStep0 step)
        {
            return step.GetFeedrate_mmdmin() / step.GetSpindleSpeed_rpm();
        }

        /// <summary>
        /// Uses the step's own XYZABC getter if it has one; otherwise it builds the vector from six
        /// GetAxisPos calls, in X, Y, Z, A, B, C order.
        /// </summary>
        public static DVec3d GetMcXyzabc(this INcStep0 step)
        {
            if (step is Numerical.Xyzabc.IGetMcXyzabc xyzabcGetter) return xyzabcGetter.GetMcXyzabc();
            else return new DVec3d(step.GetAxisPos(NumericUtil.X), step.GetAxisPos(NumericUtil.Y), step.GetAxisPos(NumericUtil.Z),
                step.GetAxisPos(NumericUtil.A), step.GetAxisPos(NumericUtil.B), step.GetAxisPos(NumericUtil.C));
        }

        /// <summary>
        /// Builds one string per column for the step. The general fields go in first. Then milling
        /// geometry, milling force and physics data are merged in, in that order, so a later source
        /// overwrites an earlier value under the same key.
        /// </summary>
        public static Dictionary<string, string> GetGeneralCsvDictionary(this INcStep0 step)
        {
            // Numbers are formatted without culture; times use Tag__DecimalDigits, while feedrate
            // and spindle speed use Tag__PreciseDouble.
            var dic = new Dictionary<string, string>
            {
                [Tag__StepIndex] = step.StepIndex.ToString(),
                [Tag__FilePath] = step.FilePath,
                [Tag__Line] = step.Line,
                [Tag__FileNo] = step.GetFileNo().ToString(),
                [Tag__LineNo] = step.GetLineNo().ToString(),
                [Tag__WorkTime_s] = MathUtil.ToStringWithoutCultureNum(step.WorkTime.TotalSeconds, Tag__DecimalDigits),
                [Tag__StepDuration_s] = MathUtil.ToStringWithoutCultureNum(step.StepDuration_s, Tag__DecimalDigits),
                [Tag__CyclePeriod_s] = MathUtil.ToStringWithoutCultureNum(step.GetSpindleCyclePeriod_s(), Tag__DecimalDigits),
                [Tag__ToolId] = step.ToolId.ToString(),
                [Tag__Feedrate_mmdmin] = MathUtil.ToStringWithoutCultureNum(step.GetFeedrate_mmdmin(), Tag__PreciseDouble),
                [Tag__SpindleSpeed_rpm] = MathUtil.ToStringWithoutCultureNum(step.GetSpindleSpeed_rpm(), Tag__PreciseDouble),
                [Tag__SDirection] = step.SpindleDirection.ToString()
            };

            // This empty-bodied condition runs only for its side effect. Select is lazy, so Count
            // forces each assignment into dic, and the final int pattern always matches once it is
            // reached. A missing getter, a null brief or a null dictionary ends the chain, and
            // nothing is added.
            if (step is Milling.IGetMillingGeomBrief millingGeomBriefGetter
                && millingGeomBriefGetter.GetMillingGeomBrief() is Milling.MillingGeomBrief millingBrief
                && millingBrief.GetCsvDictionary() is Dictionary<string, string> b0
                && b0.Select(p => dic[p.Key] = p.Value).Count() is int c0)
            { }
            // Same merge for the milling force columns, which overwrite any general or geometry
            // value under an equal key.
            if (step is MillingForces.IGetMillingForce millingForceGetter
                && millingForceGetter.GetMillingForce() is MillingForces.MillingForce force
                && force.GetCsvDictionary() is Dictionary<string, string> b1
                && b1.Select(p => dic[p.Key] = p.Value).Count() is int c1)
            { }
            // Physics data writes its own columns straight into dic, after both merges above.
            if (step is Physics.ISuccessivePhysicsBriefAccessor physics
                && physics.SeqPhysicsBrief is Physics.SuccessivePhysicsBrief seqPhysicsBrief)
            {
                seqPhysicsBrief.AddToCsvDictionary(dic);
            }

            return dic;
        }

        /// <summary>
        /// Returns the numeric value for a column key. It tries the general fields first, then
        /// milling geometry, milling force and physics data, and takes the first value that is not
        /// NaN. Unlike the dictionary, here the earliest source wins.
        /// </summary>
        public static double GetGeneralQuantityByKey(this INcStep0 step, string key)
        {
            double res;
            switch (key)
            {
                case Tag__StepIndex: res = step.StepIndex; break;
                case Tag__FileNo: res = step.GetFileNo(); break;
                case Tag__LineNo: res = step.GetLineNo(); break;
                case Tag__WorkTime_s: res = step.WorkTime.TotalSeconds; break;
                case Tag__StepDuration_s: res = step.StepDuration_s; break;
                case Tag__CyclePeriod_s: res = step.GetSpindleCyclePeriod_s(); break;
                case Tag__ToolId: res = step.ToolId; break;
                case Tag__Feedrate_mmdmin: res = step.GetFeedrate_mmdmin(); break;
                case Tag__SpindleSpeed_rpm: res = step.GetSpindleSpeed_rpm(); break;
                // NaN marks an unknown key, so a general field whose own value is NaN also falls
                // through to the other sources.
                default: res = double.NaN; break;
            }
            if (!double.IsNaN(res)) return res;

            // Each fallback runs only if the step implements that getter and the returned object
            // is not null; a NaN answer passes on to the next source.
            if (step is Milling.IGetMillingGeomBrief gettedMillingGeomBrief
                && gettedMillingGeomBrief.GetMillingGeomBrief() is Milling.MillingGeomBrief millingGeomBrief
                && millingGeomBrief.GetQuantityByKey(key) is double millingGeomQuantity
                && !double.IsNaN(millingGeomQuantity)) return millingGeomQuantity;

            if (step is MillingForces.IGetMillingForce gettedMillingForce
                && gettedMillingForce.GetMillingForce() is MillingForces.MillingForce millingForce
                && millingForce.GetQuantityByKey(key) is double millingForceQuantity
                && !double.IsNaN(millingForceQuantity)) return millingForceQuantity;

            if (step is Physics.ISuccessivePhysicsBriefAccessor gettedSeqPhysicsBrief
                && gettedSeqPhysicsBrief.SeqPhysicsBrief is Physics.SuccessivePhysicsBrief seqPhysicsBrief
                && seqPhysicsBrief.GetQuantityByKey(key) is double physicalQuantity
                && !double.IsNaN(physicalQuantity)) return physicalQuantity;

            // Reached when no source produced a number for the key.
            return double.NaN;
        }
    }
}
