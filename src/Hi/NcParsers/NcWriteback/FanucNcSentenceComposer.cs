/*
 * Writes ISO/Fanuc program text by overriding the block hooks of WordAddressNcSentenceComposer:
 * header and end lines, tool change and length offset, spindle, coolant, motion words and a G68.2
 * tilted plane. The hooks are protected overrides, so when and in what order they run comes from
 * the base class; this class only decides what each writes. Numbers go through Coord or
 * FormatNumber with the formats set in the constructor, and integers are written in the invariant
 * culture.
 */
namespace Hi.NcParsers.NcWriteback
{
    using System.Collections.Generic;
    using System.Globalization;
    using App.Localization;
    using Hi.Geom;
    using Hi.NcParsers.Dependencys;
    using Hi.NcParsers.Keywords.Generic;

    /// <summary>Composes ISO/Fanuc word-address blocks.</summary>
    public class FanucNcSentenceComposer
        : WordAddressNcSentenceComposer
    {
        /// <summary>
        /// Translation letters of the G68.2 line in x, y, z order; TryComposeTiltLines pairs index
        /// i with the i-th translation component.
        /// </summary>
        private static readonly string[] TiltLetters = { StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154() };
        /// <summary>
        /// Angle letters paired in order with the X, Y and Z angles from the Euler decomposition.
        /// </summary>
        private static readonly string[] TiltAngleLetters = { StringTable.CachedText329(), StringTable.CachedText330(), StringTable.CachedText331() };

        /// <summary>Composer with the coordinate and feedrate digits of <see cref="NcOutputDecimalDigits.HardNcLegacy"/>.</summary>
        public FanucNcSentenceComposer()
        {
            // The base formats are overwritten here. Coordinates, tilt values and, through
            // FeedrateFormat, spindle speeds use the legacy digits unless a caller sets these
            // properties later.
            CoordinateFormat = NcOutputDecimalDigits.HardNcLegacy.CoordinateFormat;
            FeedrateFormat = NcOutputDecimalDigits.HardNcLegacy.FeedrateFormat;
        }

        public override string TargetBrand => CncBrandDependency.Fanuc;

        /// <summary>Work offset selection written in the header and after the tool length.</summary>
        public string WorkOffsetWord { get; set; } = IsoKeywords.G54;

        protected override IEnumerable<string> HeaderLines(string srcFileName)
        {
            yield return "%";
            // The name line is left out for an empty file name; any other name is upper-cased
            // independent of culture.
            if (srcFileName.Length > 0)
                yield return "(" + srcFileName.ToUpperInvariant() + ")";
            yield return string.Join(" ", StringTable.CachedString622(), IsoKeywords.G40, IsoKeywords.G49, IsoKeywords.G80, IsoKeywords.G90);
            yield return WorkOffsetWord;
        }

        protected override IEnumerable<string> ProgramEndLines()
        {
            yield return IsoKeywords.M30;
            yield return "%";
        }

        protected override IEnumerable<string> ToolLengthCancelLines()
        {
            yield return IsoKeywords.G49;
        }

        protected override IEnumerable<string> TiltCancelLines()
        {
            yield return IsoKeywords.G69;
        }

        protected override IEnumerable<string> ToolChangeRetractLines()
        {
            // G91 makes the zero on this axis an incremental distance, so G28 goes to the
            // reference point with no intermediate move. The axis letter is the same one as
            // TiltLetters[2]. The G90 on the next line restores absolute mode before any later
            // coordinate is read.
            yield return string.Join(" ", IsoKeywords.G91, IsoKeywords.G28, StringTable.CachedText154() + Coord(0));
            yield return IsoKeywords.G90;
        }

        protected override IEnumerable<string> ToolChangeLines(int toolId, int? preparedToolId)
        {
            // For tool 3 with tool 5 prepared, the lines are "T3 M06" then "T5"; with no prepared
            // tool, only the first line is written.
            yield return "T" + toolId.ToString(CultureInfo.InvariantCulture) + " " + IsoKeywords.M06;
            if (preparedToolId is int prepared)
                yield return "T" + prepared.ToString(CultureInfo.InvariantCulture);
        }

        protected override IEnumerable<string> ToolLengthLines(int toolId, bool isActive)
        {
            // The H register is the tool number itself, so tool 12 gives "G43 H12".
            yield return IsoKeywords.G43 + " H" + toolId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rpm is formatted with FeedrateFormat and followed, after one space, by M04 when
        /// counter-clockwise, otherwise M03.
        /// </summary>
        protected override string SpindleLine(double rpm, bool isCounterClockwise)
            => StringTable.CachedText151() + FormatNumber(rpm, FeedrateFormat) + " "
            + (isCounterClockwise ? IsoKeywords.M04 : IsoKeywords.M03);

        protected override string SpindleStopLine => IsoKeywords.M05;

        /// <summary>
        /// Off takes precedence over mist: isOn false gives M09 whatever isMist is; on gives M07
        /// for mist and M08 otherwise.
        /// </summary>
        protected override string CoolantLine(bool isOn, bool isMist)
            => !isOn ? IsoKeywords.M09 : isMist ? IsoKeywords.M07 : IsoKeywords.M08;

        /// <summary>Tilted working plane as G68.2 with the X, Y', Z'' rotation order (P1 Q123).</summary>
        protected override bool TryComposeTiltLines(mat4d_t tiltWithOffset, out IReadOnlyList<string>? lines)
        {
            // Only the rotation part is split into X, Y, Z angles. When no split is found within
            // TiltRotationTolerance, the method returns false with null lines and writes no tilt.
            if (!EulerUtil.TryDecompose(tiltWithOffset.NoTransMat, EulerSequence.Xyz,
                out double angleX, out double angleY, out double angleZ, TiltRotationTolerance))
            {
                lines = null;
                return false;
            }
            var trans = tiltWithOffset.Trans;
            double[] values = { trans.x, trans.y, trans.z, angleX, angleY, angleZ };
            var words = new List<string> { IsoKeywords.G68p2, "P1", "Q123" };
            // Values within CoordinateEpsilon of zero are written as 0, so float noise such as
            // -1e-12 prints as 0. The angles share the coordinate format, and all six words follow
            // "G68.2 P1 Q123" on one line.
            for (int i = 0; i < 6; i++)
                words.Add((i < 3 ? TiltLetters[i] : TiltAngleLetters[i - 3]) + Coord(Math.Abs(values[i]) <= CoordinateEpsilon ? 0 : values[i]));
            lines = new[] { string.Join(" ", words) };
            return true;
        }

        protected override string RapidWord => IsoKeywords.G00;

        protected override string LinearWord => IsoKeywords.G01;

        protected override string ClockwiseArcWord => IsoKeywords.G02;

        protected override string CounterClockwiseArcWord => IsoKeywords.G03;

        /// <summary>
        /// Counts passes including the final partial one: 0 extra turns gives L1, 2 gives L3.
        /// </summary>
        protected override string ArcTurnsWord(int additionalTurns)
            => "L" + (additionalTurns + 1).ToString(CultureInfo.InvariantCulture);
    }
}
