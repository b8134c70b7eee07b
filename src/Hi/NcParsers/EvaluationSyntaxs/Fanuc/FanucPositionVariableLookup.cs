using App.Localization;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.Syntaxs;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// Fanuc position-control variable lookup.
    ///
    /// <c>#5001</c>–<c>#5003</c> and <c>#5041</c>–<c>#5043</c> read the block-end XYZ sub-node of the
    /// immediately preceding segment; <c>#5021</c>–<c>#5023</c> read its machine-coordinate XYZ sub-node.
    /// </summary>
    public sealed class FanucPositionVariableLookup : IRuntimeVariableLookup, IMakeXmlSource
    {
        /// <summary>Fanuc <c>#5001</c> block-end program-coordinate XYZ base (X, Y, Z in mm).</summary>
        public const int BlockEndXyzBase = 5001;
        /// <summary>Fanuc <c>#5021</c> machine-coord XYZ base.</summary>
        public const int MachineCoordXyzBase = 5021;
        /// <summary>Fanuc <c>#5041</c> absolute XYZ base.</summary>
        public const int AbsoluteXyzBase = 5041;
        private const int XyzCount = 3;

        private static readonly string[] AxisKeys = { StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154() };

        /// <summary>Registers the XML factory under <see cref="XFactory.Default"/>.</summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, baseDirectory, relFile, progress, args) => new FanucPositionVariableLookup(e));
        }

        /// <summary>XML element name; same string serves as the factory key.</summary>
        public static string XName => nameof(FanucPositionVariableLookup);

        /// <summary>Parameterless constructor required by the factory.</summary>
        public FanucPositionVariableLookup() { }

        /// <summary>Deserializes from XML. Prefer registering through <see cref="FanucPositionVariableLookup.Reg"/>.</summary>
        public FanucPositionVariableLookup(XElement src) { }

        /// <summary>Serializes to XML for the build path.</summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName);

        /// <returns>
        /// The value when <paramref name="key"/> matches a variable this Fanuc lookup handles, or
        /// <c>null</c> when it does not or no value has been recorded.
        /// </returns>
        public double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies)
        {
            if (string.IsNullOrEmpty(key) || key[0] != '#') return null;
            if (!int.TryParse(key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int num)) return null;

            if (TryReadXyz(num, BlockEndXyzBase, node, XmlNames.FanucBlockEndXyz, out var blockEnd)) return blockEnd;
            if (TryReadXyz(num, MachineCoordXyzBase, node, XmlNames.FanucMachineCoordXyz, out var machineCoord)) return machineCoord;
            if (TryReadXyz(num, AbsoluteXyzBase, node, XmlNames.FanucBlockEndXyz, out var absolute)) return absolute;
            return null;
        }

        /// <summary>
        /// Maps an absolute key number to an axis slot (0 = X, 1 = Y, 2 = Z) under the supplied base,
        /// then reads the value from the supplied sub-node on the immediately preceding segment in <paramref name="node"/>.
        /// </summary>
        private static bool TryReadXyz(int num, int xyzBase, LazyLinkedListNode<SyntaxPiece>? node, string subNodeName, out double? value)
        {
            int offset = num - xyzBase;
            if (offset < 0 || offset >= XyzCount) { value = null; return false; }
            var subNode = node?.Previous?.Value.JsonObject[subNodeName] as JsonObject;
            value = subNode?[AxisKeys[offset]] is JsonNode n ? JsonUtil.GetDouble(n) : null;
            return true;
        }
    }
}
