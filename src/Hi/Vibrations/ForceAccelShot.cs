/*
 * One time sample of force, optional moment and acceleration, plus a CSV reader for a list of such
 * samples. ReadRows takes the first line as titles and finds each column once from the configured
 * tag or its default aliases. Every later line with a readable time cell then becomes a shot, with
 * missing or unreadable values as NaN. GetAdd and GetScaled combine shots field by field, time
 * included.
 */
using System.Globalization;
using Hi.Common.CsvUtils;
using Hi.Geom;
using Hi.Mapping;

namespace Hi.Vibrations
{
    /// <summary>A sample of a force, moment and acceleration time series.</summary>
    public class ForceAccelShot : IForceShot, IMomentShot, IAccelerationShot
    {
        /// <summary>
        /// Default titles accepted for each channel, with and without a unit suffix.
        /// </summary>
        public static readonly string[] TimeTags = [MappingUtil.TimeTag, "Time_s"];
        public static readonly string[] FxTags = ["Fx", "Fx_N"];
        public static readonly string[] FyTags = ["Fy", "Fy_N"];
        public static readonly string[] FzTags = ["Fz", "Fz_N"];
        public static readonly string[] MxTags = ["Mx", "Mx_Nm"];
        public static readonly string[] MyTags = ["My", "My_Nm"];
        public static readonly string[] MzTags = ["Mz", "Mz_Nm"];
        public const string AxTag = "Ax_mmds2";
        public const string AyTag = "Ay_mmds2";
        public const string AzTag = "Az_mmds2";

        public TimeSpan Timecode { get; set; }
        /// <summary>
        /// NaN marks a channel absent from the source; Moment_Nm uses null instead when no moment
        /// column exists.
        /// </summary>
        public vec3d_t Force_N { get; set; } = vec3d_t.NaN;
        public vec3d_t? Moment_Nm { get; set; }
        public vec3d_t Acceleration_mmds2 { get; set; } = vec3d_t.NaN;
        /// <summary>The shot is interpolated between two read shots.</summary>
        public bool IsInterpolated { get; set; }

        /// <summary>
        /// The argument must be a ForceAccelShot or the cast throws. Example:
        /// a.GetScaled(0.75).GetAdd(b.GetScaled(0.25)) with times 10 s and 14 s gives 7.5 + 3.5 =
        /// 11 s. The result's values lie three quarters toward a, and IsInterpolated is left false.
        /// </summary>
        public ITimeShot GetAdd(ITimeShot shot)
        {
            var o = (ForceAccelShot)shot;
            return new ForceAccelShot
            {
                Timecode = Timecode + o.Timecode,
                Force_N = Force_N + o.Force_N,
                Moment_Nm = Moment_Nm + o.Moment_Nm,
                Acceleration_mmds2 = Acceleration_mmds2 + o.Acceleration_mmds2,
            };
        }

        public ITimeShot GetScaled(double scale) => new ForceAccelShot
        {
            Timecode = Timecode * scale,
            Force_N = Force_N * scale,
            Moment_Nm = Moment_Nm * scale,
            Acceleration_mmds2 = Acceleration_mmds2 * scale,
        };

        public static List<ForceAccelShot> ReadRows(string file, Action<int> lineReaded,
            CancellationToken? cancellationToken = null, Func<DateTime, TimeSpan> toTimecode = null, MapSeriesCsvConfig csvConfig = null)
            => ReadRows(File.ReadLines(file), lineReaded, cancellationToken, toTimecode, csvConfig);

        /// <summary>
        /// Reads the shots of CSV lines, the first line holding the titles. The time cell is seconds, a time span
        /// or a date-time (through <paramref name="toTimecode"/>); rows without a readable time are skipped.
        /// Returns null when cancelled.
        /// </summary>
        public static List<ForceAccelShot> ReadRows(IEnumerable<string> lines, Action<int> lineReaded,
            CancellationToken? cancellationToken = null, Func<DateTime, TimeSpan> toTimecode = null, MapSeriesCsvConfig csvConfig = null)
        {
            csvConfig ??= new MapSeriesCsvConfig();
            var ret = new List<ForceAccelShot>();
            List<string> titles = null;
            int t = -1;
            int[] f = null, m = null, a = null;
            int count = 0;
            foreach (var line in lines)
            {
                if (cancellationToken?.IsCancellationRequested ?? false)
                    return null;
                lineReaded?.Invoke(++count);
                if (titles == null)
                {
                    titles = CsvInputKit.SplitLine(line).Select(s => s.Trim()).ToList();
                    // Returns the column of the first resolved tag present among the titles, or -1
                    // when none is, which later yields NaN for that component.
                    int Col(string current, string[] defaults)
                        => MapSeriesCsvConfig.ResolveTags(current, defaults).Select(s => titles.IndexOf(s)).FirstOrDefault(i => i >= 0, -1);
                    t = Col(csvConfig.TimeTag, TimeTags);
                    f = [Col(csvConfig.FxTag, FxTags), Col(csvConfig.FyTag, FyTags), Col(csvConfig.FzTag, FzTags)];
                    m = [Col(csvConfig.MxTag, MxTags), Col(csvConfig.MyTag, MyTags), Col(csvConfig.MzTag, MzTags)];
                    a = [Col(csvConfig.AxTag, [AxTag]), Col(csvConfig.AyTag, [AyTag]), Col(csvConfig.AzTag, [AzTag])];
                    continue;
                }
                var cells = CsvInputKit.SplitLine(line);
                // A row is skipped when no time column was found, the row is too short, or its
                // time cell cannot be read; without a time column the list stays empty.
                if (t < 0 || t >= cells.Count || !TryParseTime(cells[t].Trim(), toTimecode, out var timecode))
                    continue;
                // NumberStyles.Float accepts surrounding spaces, so value cells need no trimming;
                // an unreadable cell becomes NaN instead of dropping the row.
                double Cell(int i) => i >= 0 && i < cells.Count
                    && double.TryParse(cells[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
                vec3d_t Vec(int[] c) => new(Cell(c[0]), Cell(c[1]), Cell(c[2]));
                // The moment is null only when none of the three moment columns exists; one
                // present column leaves the other two components NaN.
                ret.Add(new ForceAccelShot
                {
                    Timecode = timecode,
                    Force_N = Vec(f),
                    Moment_Nm = m.Any(i => i >= 0) ? Vec(m) : null,
                    Acceleration_mmds2 = Vec(a),
                });
            }
            return ret;
        }

        static bool TryParseTime(string text, Func<DateTime, TimeSpan> toTimecode, out TimeSpan timecode)
        {
            // A plain number is tried first as seconds: "5" becomes 5 s, where TimeSpan.TryParse
            // would have read 5 days.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                timecode = TimeSpan.FromSeconds(seconds);
                return true;
            }
            // Clock-like text such as "12:30" is read here as a 12 h 30 min span, so it never
            // reaches the date-time branch.
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out timecode))
                return true;
            // Date-times need toTimecode to place them on the timeline; without it such rows are
            // skipped.
            if (toTimecode != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var instant))
            {
                timecode = toTimecode(instant);
                return true;
            }
            return false;
        }
    }
}
