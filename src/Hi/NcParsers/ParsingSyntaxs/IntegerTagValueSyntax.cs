/*
 * Specializes the tag-value syntax for tags whose values are integers. It registers under its own
 * XML name, and its conversion override turns a value into an integer JSON node when the text is a
 * whole number, keeping any other text, such as a variable or expression, as a string for later
 * evaluation.
 */
using Hi.Common.XmlUtils;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>整数の識別に特化した変数値記述文の構文クラス (H, D, T など)。</summary>
    public class IntegerTagValueSyntax : TagValueSyntax
    {
        /// <summary>Registers this class separately from <see cref="TagValueSyntax"/>.</summary>
        public static new void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // Only the XML element is used to build the instance; the other generator arguments
            // are ignored.
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new IntegerTagValueSyntax(src));
        }
        /// <summary>XML上の要素名</summary>
        public static new string XName => nameof(IntegerTagValueSyntax);

        /// <summary>XML記述用の文字列への参照により構築する場合</summary>
        public IntegerTagValueSyntax(XElement src) : base(src) { }

        /// <summary>カテゴリのパス、タグのリストと変数記号を与えて構築する場合</summary>
        public IntegerTagValueSyntax(IEnumerable<string> categoryPath, IEnumerable<string> tags, string variableTag = null, string situationFlag = null)
            : base(categoryPath, tags, variableTag ?? situationFlag) { }

        /// <summary>整数を JsonNode にする。整数にならない記述 (変数や式) はそのまま残す。</summary>
        public static JsonNode ToInteger(string setup)
        {
            // Plain integer text first, with an optional sign and surrounding whitespace: "12"
            // gives 12.
            if (int.TryParse(setup, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                return value;
            // A whole-valued float is also accepted: "5.0" gives 5 and "1e2" gives 100, while
            // "2.5" fails the floor test; the magnitude bound keeps the cast within int range.
            if (double.TryParse(setup, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d == System.Math.Floor(d) && System.Math.Abs(d) <= int.MaxValue)
                return (int)d;
            // Anything else, such as "#1" or "[#2+1]", stays as its text.
            return setup;
        }

        /// <inheritdoc/>
        protected override JsonNode ToValueJsonNode(string setup) => ToInteger(setup);
    }
}
