/*
 * Fills gaps in the current block's JSON from the block just before it, so modal values persist
 * from block to block. Build first copies whole object values for tracked keys the current block
 * lacks, tagging each copy with a marker field. It then fills in missing sub-entries of merge keys
 * present in both blocks. Settings come from an XML element in the constructor, are written back
 * by MakeXmlSource, and three static presets offer ready-made key lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.PostLogicSyntaxs;

public class ModalCarrySyntax : ISituNcSyntax, IMakeXmlSource {
    public const string AddedByValue = "ModalCarry";

    /// <summary>
    /// Registers one generator under two element names; TryAdd keeps any generator already
    /// registered under a name.
    /// </summary>
    public static void Reg(XFactory? factory = null) {
        factory ??= XFactory.Default;
        XFactory.XGeneratorDelegate generator = (src, baseDirectory, relFile, progress, additional) =>
            new ModalCarrySyntax(src);

        factory.Generators.TryAdd(XName, generator);
        factory.Generators.TryAdd(StringTable.CachedString3009(), generator);
    }

    public static string XName => StringTable.CachedString3010();

    /// <summary>
    /// 파싱 대상등록된 리스트에 들어 있는 정보들을 이전 구문으로부터 가져옵니다.
    /// </summary>
    public List<string> TrackedKeys { get; set; } = [];

    /// <summary>
    /// 현재 구문과 이전 구문 모두에 등록된 항목에 대해,
    /// 이전 구문의 하위 값 중 현재 구문에 없는 것을 병합합니다.
    /// </summary>
    public List<string> MergeKeys { get; set; } = [];

    public ModalCarrySyntax(){}

    /// <summary>
    /// A null source or a missing list element leaves that list empty; blank entries are dropped
    /// and duplicates keep their first occurrence.
    /// </summary>
    public ModalCarrySyntax(XElement src) {
        if (src == null) return;

        var analysisElement = src.Element(StringTable.CachedString3011());
        if (analysisElement != null)
            TrackedKeys = analysisElement.Elements(StringTable.GetString1363())
                .Select(e => e.Value)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();


        var analysisMergeElement = src.Element(StringTable.CachedString3012());
        if (analysisMergeElement != null)
            MergeKeys = analysisMergeElement.Elements(StringTable.GetString1363())
                .Select(e => e.Value)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();
    }

    // 내보낼 Xml 형태로 출력합니다.
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
        // Always writes both list elements, even when empty, using the names the constructor
        // reads, so the output can be read back.
        return new XElement(XName,
            new XElement(StringTable.CachedString3011(), TrackedKeys.Select(s => new XElement(StringTable.GetString1363(), s))),
            new XElement(StringTable.CachedString3012(), MergeKeys.Select(s => new XElement(StringTable.GetString1363(), s))));
    }

    #region 정적 및 공개 속성
    /// <summary>
    /// Each preset getter builds a new instance, so changing one result's lists never affects later
    /// reads.
    /// </summary>
    public static ModalCarrySyntax Logic => new() { 
        TrackedKeys = new() { StringTable.GetString571(), StringTable.CachedString3013(), StringTable.CachedString2207(), StringTable.GetString509(), StringTable.GetString520(), StringTable.GetString644(), StringTable.CachedString3014(), StringTable.CachedString3015() }
    };
    public static ModalCarrySyntax PostLogic => new() { 
        TrackedKeys = new() { StringTable.GetString442() },
        MergeKeys = new() { StringTable.GetString442() } 
    };
    public static ModalCarrySyntax Default => new() { 
        TrackedKeys = new() { StringTable.GetString571(), StringTable.CachedString3013(), StringTable.CachedString2207(), StringTable.GetString509(), StringTable.GetString520(), StringTable.GetString442(), StringTable.GetString644() },
        MergeKeys = new() { StringTable.GetString442() } 
    };

    public string Name => XName;

    // 이미 전달된 블록에서는 보강하지 않는 키
    private static readonly HashSet<string> DuplicateExcludeKeysInLogic = new() {
        StringTable.GetString644(),
        StringTable.CachedString3014(),
        StringTable.CachedString3015()
    };

    #endregion

    /// <summary>
    /// The first block has no predecessor and is left unchanged; later blocks depend on their
    /// predecessor having been processed already.
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> node, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
        var currentJsonObj = node.Value.JsonObject;
        var previousJsonObj = node.Previous?.Value.JsonObject;
        if (previousJsonObj == null) return;

        bool isCarried = node.Value.GetCarried();

        // 1. 트래킹 키 복사 (Modal Carry)
        foreach (var key in TrackedKeys) {
            // A key that is absent or explicitly JSON null counts as missing.
            if (currentJsonObj[key] == null) {
                // 이미 전달된 블록이고 제외 리스트에 있는 키라면 보강 건너뜀
                if (isCarried && DuplicateExcludeKeysInLogic.Contains(key)) continue;

                // Only object values are carried; a scalar or array under a tracked key is not
                // copied.
                var prevNode = previousJsonObj[key] as JsonObject;
                if (prevNode != null) {
                    // A deep clone is needed because a JSON node can belong to only one parent,
                    // and sharing it would also let edits leak between blocks.
                    var clone = (JsonObject)prevNode.DeepClone();
                    // The marker overwrites any value the previous object already had under this
                    // field.
                    clone[StringTable.GetString493()] = StringTable.CachedString3016();
                    currentJsonObj[key] = clone;
                }
            }
        }

        // 2. 딕셔너리 병합 (Merge Carry)
        foreach (var key in MergeKeys) {
            // Runs after the copy step, so a key in both lists that was just copied gains nothing
            // more here.
            if (currentJsonObj[key] is JsonObject currentObj) {
                if (previousJsonObj[key] is JsonObject prevObj) {
                    foreach (var item in prevObj) {
                        // Skipping the marker keeps the current block's own object from being
                        // tagged as carried.
                        if (item.Key == StringTable.GetString493()) continue;
                        // For example, previous {a:1, b:2} and current {a:5} give current {a:5,
                        // b:2}; an entry explicitly null in the current object is also replaced.
                        if (currentObj[item.Key] == null) {
                            currentObj[item.Key] = item.Value?.DeepClone();
                        }
                    }
                }
            }
        }
    }
}
