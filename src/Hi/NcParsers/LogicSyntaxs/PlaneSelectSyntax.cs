using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Working plane (G17 XY, G18 ZX, G19 YZ). Every piece records the plane in force: its code and the
    /// index of the plane's normal axis (0 X, 1 Y, 2 Z), read back by <see cref="GetPlaneNormalDir"/>.
    /// The plane carries from piece to piece and is XY at the start and after a program end.
    /// </summary>
    public class PlaneSelectSyntax : ISituNcSyntax
    {
        /// <summary>Key of the index of the plane's normal axis.</summary>
        public const string NormalDirKey = "NormalDir";

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new PlaneSelectSyntax(e));
        }

        public static string XName => nameof(PlaneSelectSyntax);

        /// <summary>Section key of the plane state.</summary>
        public static string PlaneKey => StringTable.CachedString3032();

        public static PlaneSelectSyntax Default => new();

        public List<string> XyCodes { get; set; } = [FlagTakeUtil.G("17")];
        public List<string> ZxCodes { get; set; } = [FlagTakeUtil.G("18")];
        public List<string> YzCodes { get; set; } = [FlagTakeUtil.G("19")];

        public PlaneSelectSyntax() { }

        public PlaneSelectSyntax(XElement src)
        {
            XyCodes = FlagTakeUtil.ReadCodes(src, nameof(XyCodes), XyCodes);
            ZxCodes = FlagTakeUtil.ReadCodes(src, nameof(ZxCodes), ZxCodes);
            YzCodes = FlagTakeUtil.ReadCodes(src, nameof(YzCodes), YzCodes);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, FlagTakeUtil.CodesXml(nameof(XyCodes), XyCodes), FlagTakeUtil.CodesXml(nameof(ZxCodes), ZxCodes), FlagTakeUtil.CodesXml(nameof(YzCodes), YzCodes));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var code = FlagTakeUtil.TakeLast(json, [.. XyCodes, .. ZxCodes, .. YzCodes]);
            JsonObject state;
            if (code != null)
            {
                int dir = YzCodes.Contains(code, StringComparer.OrdinalIgnoreCase) ? 0 : ZxCodes.Contains(code, StringComparer.OrdinalIgnoreCase) ? 1 : 2;
                state = new JsonObject { [StringTable.GetString447()] = code, [NormalDirKey] = dir };
            }
            else if (!ProgramEndSyntax.IsResetEdge(syntaxPieceNode) && syntaxPieceNode.Previous?.Value.JsonObject[PlaneKey] is JsonObject prev)
                state = (JsonObject)prev.DeepClone();
            else
                state = new JsonObject { [StringTable.GetString447()] = XyCodes.FirstOrDefault(), [NormalDirKey] = 2 };
            json[PlaneKey] = state;
        }

        /// <summary>Index of the normal axis of the piece's plane: 0 X (YZ), 1 Y (ZX), 2 Z (XY, also when unset).</summary>
        public static int GetPlaneNormalDir(JsonObject json)
            => json?[PlaneKey]?[NormalDirKey] is JsonValue v && v.TryGetValue(out int dir) && dir is >= 0 and <= 2 ? dir : 2;
    }
}
