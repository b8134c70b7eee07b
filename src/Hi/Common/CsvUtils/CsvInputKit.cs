using System.Text;

namespace Hi.Common.CsvUtils
{
    /// <summary>
    /// Splits comma-separated rows (double quotes enclose cells; a doubled quote is a quote) and
    /// maps them to the titles of the title row.
    /// </summary>
    public class CsvInputKit
    {
        private string titleLine;

        /// <summary>The title row; setting it sets <see cref="TitleList"/>.</summary>
        public string TitleLine
        {
            get => titleLine;
            set
            {
                titleLine = value;
                TitleList = SplitLine(value).Select(t => t.Trim()).ToList();
            }
        }

        public List<string> TitleList { get; private set; } = new();

        /// <summary>Cells of <paramref name="line"/> by the titles of <see cref="TitleLine"/>.</summary>
        public Dictionary<string, string> GetCsvDictionary(string line) => GetCsvDictionary(TitleList, line);

        /// <summary>Cells of <paramref name="line"/> by <paramref name="titles"/>; cells past the titles and titles past the cells are left out.</summary>
        public static Dictionary<string, string> GetCsvDictionary(IReadOnlyList<string> titles, string line)
        {
            var cells = SplitLine(line);
            var ret = new Dictionary<string, string>(titles.Count);
            for (int i = 0; i < titles.Count && i < cells.Count; i++)
                ret.TryAdd(titles[i], cells[i]);
            return ret;
        }

        public static List<string> SplitLine(string line)
        {
            var cells = new List<string>();
            if (line == null) return cells;
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(c);
            }
            cells.Add(cell.ToString());
            return cells;
        }
    }
}
