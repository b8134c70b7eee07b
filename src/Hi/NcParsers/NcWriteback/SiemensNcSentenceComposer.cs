/*
 * Composes NC program text for a word-address controller by overriding the hooks of
 * WordAddressNcSentenceComposer with fixed StringTable words and a few computed lines. CreateFor
 * reads machine dependencies to set the retract Z and two sets of rotary axis letters. The header,
 * tool-change, tool-length and rotary-word hooks then read those settings, along with
 * WorkOffsetWord, whenever the base class calls them. Tilted planes become a translation line plus
 * Euler-angle rotation lines. Rotary moves on shortest-way axes choose among an absolute, a
 * directional and a delta form based on the last written angle.
 */
namespace Hi.NcParsers.NcWriteback
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using App.Localization;
    using Hi.Geom;
    using Hi.NcParsers.Dependencys;

    public class SiemensNcSentenceComposer
        : WordAddressNcSentenceComposer
    {
        /// <summary>
        /// Emitted as the last header line, and again after tool length setup when that is not
        /// active; set WorkOffsetWord before composing to change it.
        /// </summary>
        private string workOffsetWord = StringTable.CachedText317();

        /// <summary>
        /// Machine Z written by the tool-change retract line; stays 0 unless CreateFor finds a home
        /// position for that axis or the property is set.
        /// </summary>
        private double retractMachineZ;
        /// <summary>
        /// Defaults to all three rotary letters, so without machine axis data every rotary axis
        /// uses the shortest-way forms in RotaryWord.
        /// </summary>
        private IReadOnlyCollection<string> shortestWayRotaryAxes = RotaryAxisLetters;
        private static readonly string[] RotaryAxisLetters = { StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157() };
        /// <summary>
        /// Axes allowed the directional form in RotaryWord; empty by default, so that form stays
        /// off until CreateFor or a caller fills it.
        /// </summary>
        private IReadOnlyCollection<string> moduloRotaryAxes = Array.Empty<string>();
        /// <summary>
        /// Moves whose written delta is below this magnitude stay absolute; because the value sits
        /// just under 180, an exact half turn of 180 takes the explicit forms.
        /// </summary>
        private const double HalfTurnThreshold = 179.999;
        /// <summary>
        /// Indexed in step with the X, Y, Z Euler angles in TryComposeTiltLines.
        /// </summary>
        private static readonly string[] TiltRotationLetters = { StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154() };

        public override string TargetBrand => StringTable.CachedText268();

        public string WorkOffsetWord
        {
            get => workOffsetWord;
            set => workOffsetWord = value;
        }

        public double RetractMachineZ { get => retractMachineZ; set => retractMachineZ = value; }

        public IReadOnlyCollection<string> ShortestWayRotaryAxes
        { get => shortestWayRotaryAxes; set => shortestWayRotaryAxes = value; }

        public IReadOnlyCollection<string> ModuloRotaryAxes
        { get => moduloRotaryAxes; set => moduloRotaryAxes = value; }

        /// <summary>今回のプログラムで生成に関与する機械依存情報から、字句組立器を作る。</summary>
        /// <param name="targetNcDependencyList">機械依存のリスト</param>
        public static SiemensNcSentenceComposer CreateFor(IEnumerable<INcDependency>? targetNcDependencyList)
        {
            // The filter holds the optional configs so that IsShortestWayAxis can be passed to
            // Where as a predicate.
            var filter = new RotaryAxisFilter();
            var sentenceComposer = new SiemensNcSentenceComposer();
            // nullなら既定値のまま返す。
            if (targetNcDependencyList is null)
            {
                return sentenceComposer;
            }

            // Materialized once because several OfType queries scan the list; an existing IList is
            // reused as is.
            var depList = targetNcDependencyList as IList<INcDependency> ??
                targetNcDependencyList.ToList();
            // HomePosition->Zがあれば、退避位置に流用する
            double? zRetract = depList.OfType<IHomeMcConfig>()
                .FirstOrDefault()
                ?.GetHomePosition(StringTable.CachedText154());
            // Without a home configuration or a value for that axis, RetractMachineZ keeps its
            // default of 0.
            if(zRetract.HasValue)
            {
                var zValue = zRetract.GetValueOrDefault();
                sentenceComposer.RetractMachineZ = zValue;
            }
            filter.MachineAxisConfig = depList.OfType<IMachineAxisConfig>()
                .FirstOrDefault();
            // Without an axis configuration both sets keep their defaults: all three letters are
            // shortest-way and none is modulo.
            if (filter.MachineAxisConfig is not null)
            {
                filter.RotaryAbsoluteWordConfig = depList.OfType<IRotaryAbsoluteWordConfig>()
                    .FirstOrDefault();
                filter.StrokeLimitConfig = depList.OfType<IStrokeLimitConfig>()
                    .FirstOrDefault();
                // 設定値が未設定になっていて、計算によって算出された旋回軸を検出する
                sentenceComposer.ModuloRotaryAxes = RotaryAxisLetters
                    .Where(filter.MachineAxisConfig.IsModularRotary)
                    .ToArray();
                sentenceComposer.ShortestWayRotaryAxes = RotaryAxisLetters
                    .Where(filter.IsShortestWayAxis)
                    .ToArray();
            }
            return sentenceComposer;
        }

        private static bool HasFiniteStrokeLimit(IStrokeLimitConfig? strokeLimitConfig, string axis)
        {
            // A missing config or a null limit fails the pattern, so only a finite negative or a
            // finite positive limit returns true.
            if (strokeLimitConfig?.GetNegativeLimit(axis) is double negativeLimit && double.IsFinite(negativeLimit)
                || strokeLimitConfig?.GetPositiveLimit(axis) is double positiveLimit
                && double.IsFinite(positiveLimit))
            {
                return true;
            }
            return false;
        }

        protected override IEnumerable<string> HeaderLines(string srcFileName)
        {
            // The upper-cased file name is appended after a separator only when it is non-empty;
            // otherwise a fixed text follows instead.
            yield return StringTable.CachedText4370()
                + (srcFileName.Length > 0
                ? StringTable.CachedText4364() + srcFileName.ToUpperInvariant()
                : StringTable.CachedText17());
            yield return StringTable.CachedText4371();
            yield return StringTable.CachedText395();
            yield return StringTable.CachedText4372();
            yield return StringTable.CachedText580();
            yield return WorkOffsetWord;
        }

        protected override IEnumerable<string> ProgramEndLines()
        {
            yield return StringTable.CachedText629();
        }

        protected override IEnumerable<string> ToolLengthCancelLines()
        {
            yield return StringTable.CachedText395();
        }

        protected override IEnumerable<string> TiltCancelLines()
        {
            yield return StringTable.CachedText580();
        }

        /// <summary>倒れ補正キャンセル前に、工具長キャンセルが出る</summary>
        protected override bool ToolLengthPrecedesTilt => true;

        /// <summary>工具長キャンセルは、工具長補正平面復帰より後</summary>
        protected override bool ToolLengthFollowsThePlane => true;

        protected override IEnumerable<string> ToolChangeRetractLines()
        {
            // One rapid line to RetractMachineZ, formatted through FormatCoord so a near-zero
            // height prints as 0.
            yield return RapidWord + StringTable.CachedText489() + StringTable.CachedText396()
                + StringTable.CachedText3447() + FormatCoord(RetractMachineZ) + StringTable.CachedText4374();
        }

        protected override IEnumerable<string> ToolChangeLines(int toolId, int? preparedToolId)
        {
            yield return StringTable.CachedText322() + toolId + StringTable.CachedText4373();
        }

        /// <summary>
        /// The rpm uses a fixed number format, and the direction flag picks one of two words.
        /// </summary>
        protected override string SpindleLine(double rpm, bool isCounterClockwise)
            => StringTable.CachedText151() + FormatNumber(rpm, StringTable.CachedText3442()) + StringTable.CachedText489()
            + (isCounterClockwise ? StringTable.CachedText3452() : StringTable.CachedText3451());

        protected override string SpindleStopLine => StringTable.CachedText3453();

        protected override string CoolantLine(bool isOn, bool isMist)
        {
            // Off yields one word whatever isMist is; on picks the mist word or the other on word.
            if (isOn)
            {
                return isMist ? StringTable.CachedText3455() : StringTable.CachedText3454();
            }
            return StringTable.CachedText3456();
        }

        /// <summary>傾斜面の姿勢をXYZ順のオイラー角に分解して出力行を生成する。</summary>
        protected override bool TryComposeTiltLines(mat4d_t tiltWithOffset,
            out IReadOnlyList<string>? lines)
        {
            // Fails with null lines when the rotation part cannot be split into X, Y, Z Euler
            // angles within TiltRotationTolerance.
            if (!EulerUtil.TryDecompose(tiltWithOffset.NoTransMat, EulerSequence.Xyz,
                out double angleX, out double angleY, out double angleZ, TiltRotationTolerance))
            {
                lines = null;
                return false;
            }
            var trans = tiltWithOffset.Trans;
            var tiltWords = new List<string>
            {
                StringTable.CachedText580() + StringTable.CachedText3446() + FormatCoord(trans.x) + StringTable.CachedText3457() + FormatCoord(trans.y) + StringTable.CachedText3447() + FormatCoord(trans.z),
            };
            double[] angles = { angleX, angleY, angleZ };
            // Only angles beyond CoordinateEpsilon get a line, in X, Y, Z order; for example,
            // angles (0, 30, 0) give the translation line plus one line for the second letter, and
            // a pure shift gives the translation line alone.
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(angles[i]) > CoordinateEpsilon)
                {
                    tiltWords.Add(StringTable.CachedText3458() + TiltRotationLetters[i] + FormatCoord(angles[i]));
                }
            }
            lines = tiltWords;
            return true;
        }

        /// <summary>
        /// Values within CoordinateEpsilon of zero are written as 0, so rounding noise does not
        /// appear as a tiny signed number.
        /// </summary>
        private string FormatCoord(double value)
            => Coord(Math.Abs(value) <= CoordinateEpsilon ? 0 : value);

        protected override IEnumerable<string> ToolLengthLines(int toolId, bool isActive)
        {
            yield return StringTable.CachedText4375();
            // When tool length is active, output stops after the first line; otherwise two more
            // lines follow, the last restoring WorkOffsetWord.
            if (isActive)
            {
                yield break;
            }
            yield return StringTable.CachedText394();
            yield return WorkOffsetWord;
        }

        /// <summary>最短経路指定の回転軸の語を生成する。</summary>
        protected override string RotaryWord(string letter, double value, double? lastWritten)
        {
            // Axes outside the shortest-way set use the base class form unchanged.
            if (!ShortestWayRotaryAxes.Contains(letter))
            {
                return base.RotaryWord(letter, value, lastWritten);
            }
            // With no previous angle, the absolute form is used, with the angle normalized into 0
            // up to 360.
            if (lastWritten is not double previous)
            {
                return letter + StringTable.CachedText3459() + FormatNormalizedAngle(value) + StringTable.CachedText136();
            }
            // Both angles are compared as they read back from their written text, so the delta
            // matches the written values; for example, previous 10 and value 200 give 190, which
            // is beyond the threshold.
            double delta = RoundToWritten(value) - RoundToWritten(previous);
            if (Math.Abs(delta) < HalfTurnThreshold)
            {
                return letter + StringTable.CachedText3459() + FormatNormalizedAngle(value) + StringTable.CachedText136();
            }
            // A modulo axis turning less than a full turn gets the directional form, with the word
            // chosen by the delta's sign; +190 picks the word for delta > 0.
            if (Math.Abs(delta) < 360d && ModuloRotaryAxes.Contains(letter))
            {
                return letter + StringTable.CachedText1567()
                    + (delta > 0 ? StringTable.CachedText3461() : StringTable.CachedText3460())
                    + StringTable.CachedText134() + FormatNormalizedAngle(value) + StringTable.CachedText136();
            }
            // All other large moves, including any of 360 or more, are written as the signed delta
            // itself; for example, previous 10 and value 400 give 390.
            return letter + StringTable.CachedText3462() + FormatCoord(delta) + StringTable.CachedText136();
        }

        private double RoundToWritten(double value)
        {
            // Reparses the formatted text so that later comparisons use the rounded value; if
            // parsing fails, the raw value is kept.
            return double.TryParse(Coord(value), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed : value;
        }

        private string FormatNormalizedAngle(double angle)
        {
            // The floor-based wrap keeps negative angles in range too: -90 becomes -90 - 360 *
            // (-1) = 270.
            double normalized = angle - 360d * Math.Floor(angle / 360d);
            string text = FormatCoord(normalized);
            // A value just under 360 can round up to 360 when formatted; that case is written as 0
            // instead.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                && parsed >= 360d
                ? FormatCoord(0d) : text;
        }

        protected override string RapidWord => StringTable.CachedText3463();

        protected override string LinearWord => StringTable.CachedText3464();

        protected override string ClockwiseArcWord => StringTable.CachedText3465();

        protected override string CounterClockwiseArcWord => StringTable.CachedText3466();

        /// <summary>
        /// The turn count is written in invariant culture.
        /// </summary>
        protected override string ArcTurnsWord(int additionalTurns)
            => StringTable.CachedText3467() + additionalTurns.ToString(CultureInfo.InvariantCulture);

        /// <summary>字句組立器。</summary>
        public SiemensNcSentenceComposer()
        { }

        /// <summary>
        /// Holds the dependency configs found by CreateFor; its fields are set before
        /// IsShortestWayAxis runs.
        /// </summary>
        private sealed class RotaryAxisFilter
        {
            public IMachineAxisConfig? MachineAxisConfig;

            public IRotaryAbsoluteWordConfig? RotaryAbsoluteWordConfig;

            public IStrokeLimitConfig? StrokeLimitConfig;

            public RotaryAxisFilter()
            { }

            internal bool IsShortestWayAxis(string axis)
            {
                // Because && binds tighter than ||, a modular rotary axis always qualifies. Any
                // other rotary axis qualifies only when a rotary absolute word config exists, that
                // config has no modulo setting for the axis, and neither stroke limit is finite.
                // MachineAxisConfig is non-null here because CreateFor calls this only after
                // checking it.
                return MachineAxisConfig!.IsModularRotary(axis) || MachineAxisConfig.IsRotaryAxis(axis)
                    && RotaryAbsoluteWordConfig is not null && !RotaryAbsoluteWordConfig.IsModuloSettingConfigured(axis)
                    && !SiemensNcSentenceComposer.HasFiniteStrokeLimit(StrokeLimitConfig, axis);
            }
        }

    }
}
