using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.Syntaxs;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// Fanuc <c>#2001</c> - <c>#2200</c> runtime reader for the tool length offset table.
    /// Reads the height offset from the <see cref="ToolOffsetTable"/> dependency.
    /// </summary>
    public sealed class FanucToolOffsetVariableLookup : IRuntimeVariableLookup, IMakeXmlSource
    {
        /// <summary>First reserved Fanuc tool-offset variable number.</summary>
        public const int ToolHeightMin = 2001;
        /// <summary>Last reserved Fanuc tool-offset variable number.</summary>
        public const int ToolHeightMax = 2200;

        /// <summary>Registers the XML factory generator for this element.</summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, baseDirectory, relFile, progress, args) => new FanucToolOffsetVariableLookup(e));
        }

        /// <summary>XML element name.</summary>
        public static string XName => nameof(FanucToolOffsetVariableLookup);

        /// <summary>Parameterless constructor required by the factory.</summary>
        public FanucToolOffsetVariableLookup() { }
        /// <summary>Deserializes from XML. Prefer <see cref="FanucToolOffsetVariableLookup.Reg"/>.</summary>
        public FanucToolOffsetVariableLookup(XElement src) { }

        /// <summary>Serializes to XML for the build path.</summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName);

        public double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies)
        {
            if (string.IsNullOrEmpty(key) || key[0] != '#') return null;
            if (!int.TryParse(key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int num)) return null;
            if (num < ToolHeightMin || num > ToolHeightMax) return null;

            var table = dependencies?.OfType<ToolOffsetTable>().FirstOrDefault();
            return table?.GetToolHeightOffset_mm(num - 2000);
        }
    }
}
