/*
 * Resolves a block's machine-coordinate move into stored positions. Build finds a supported code
 * in the piece's flag array and rejects the block when the paired code matches a blocking value.
 * Otherwise it parses up to three axis values and resolves each one against the previous machine
 * position. It writes the machine position, maps it through the inverse transform and records the
 * selection state. Consumed inputs are always stripped at the end. SupportedCodes is the only
 * instance state, and its order decides which code FindCode picks.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Geom;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// 機械座標系選択の構文。
/// 機械座標値を解析し、プログラム座標値と機械状態を設定する。
/// </summary>
public class MachineCoordSelectSyntax : ISituNcSyntax, INcSyntax, IMakeXmlSource
{
    /// <summary>取扱うコードの候補。</summary>
    static readonly string[] s_supportedCodes =
    [
        StringTable.GetString375(),
    ];

    /// <summary>機械座標値のキー群。</summary>
    static readonly string[] s_mcValueKeys =
    [
        StringTable.CachedText155(),
        StringTable.CachedText156(),
        StringTable.CachedText157(),
    ];

    /// <summary>選択フラグ群。</summary>
    static readonly string[] s_selectFlags =
    [
        StringTable.GetString516(),
        StringTable.GetString517(),
    ];

    public static void Reg(XFactory? factory = null)
    {
        // With no factory given, the default one is used. TryAdd keeps any generator already
        // registered under this name instead of replacing it.
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (e, _, _, _, _) => new MachineCoordSelectSyntax(e));
    }

    public static string XName => StringTable.StringAt3573();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // Only SupportedCodes is written, one child per code, in the layout the XElement
        // constructor reads back.
        return new XElement(
            XName,
            new XElement(
                StringTable.StringAt3574(),
                SupportedCodes.Select((e) => new XElement(StringTable.CachedString3107(), e))
            )
        );
    }

    /// <summary>
    /// The list is copied from the static array, so edits to SupportedCodes never change the shared
    /// defaults.
    /// </summary>
    List<string> _supportedCodes = new(s_supportedCodes);

    public MachineCoordSelectSyntax() { }

    public MachineCoordSelectSyntax(XElement src)
    {
        _supportedCodes = new(s_supportedCodes);
        // A missing element falls back to the defaults. An element that is present but empty
        // yields an empty list, so FindCode never matches and Build leaves every piece alone.
        SupportedCodes = src.Element(StringTable.StringAt3574())
                                ?.Elements(StringTable.CachedString3107())
                                .Select((e) => e.Value)
                                .ToList()
                       ?? new(s_supportedCodes);
    }

    public string Name => XName;

    /// <summary>取扱うコードの候補。先頭が既定のコード。</summary>
    public List<string> SupportedCodes
    {
        get => _supportedCodes;
        // The setter stores the reference as given, so later changes to that list affect FindCode
        // and RemoveBuildForm.
        set => _supportedCodes = value;
    }

    /// <summary>
    /// 機械座標系選択を解析する。
    /// </summary>
    public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var obj = syntaxPieceNode.Value.JsonObject;

        var setObj = obj[StringTable.CachedText293()]?.AsObject();
        if(setObj is null) return;

        var code = FindCode(setObj);
        // With no supported code, the piece is left untouched for other syntaxes.
        if(code is null) return;

        // The paired code comes from this piece, or else from the immediately preceding piece
        // only.
        var pairCode = obj[StringTable.GetString510()]?.AsObject()?[StringTable.GetString447()]?.GetValue<string>()
                    ?? FindPreviousPlc(syntaxPieceNode);
        if(pairCode is not null &&
           pairCode.Equals(StringTable.GetString511(), StringComparison.OrdinalIgnoreCase))
        {
            // A blocked pairing is reported, its inputs are still stripped, and no positions are
            // written.
            ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, StringTable.StringAt3575(), FormattableStringFactory.Create(StringTable.StringAt3576(), code, code), null);
            RemoveBuildForm(setObj, obj);
            return;
        }

        var x = SoftNcUtil.GetParsedDouble(setObj, StringTable.CachedText152(), syntaxPieceNode.Value, ncDiagnosticProgress);
        var y = SoftNcUtil.GetParsedDouble(setObj, StringTable.CachedText153(), syntaxPieceNode.Value, ncDiagnosticProgress);
        var z = SoftNcUtil.GetParsedDouble(setObj, StringTable.CachedText154(), syntaxPieceNode.Value, ncDiagnosticProgress);

        // This case applies when no axis parsed and the piece carries no machine-coordinate values
        // of its own.
        if(!x.HasValue && !y.HasValue && !z.HasValue && !TryHasValue(obj))
        {
            // If raw axis entries exist but none parsed, the block is cleaned up without the
            // missing-value error.
            if(setObj[StringTable.CachedText155()] is not null ||
               setObj[StringTable.CachedText156()] is not null ||
               setObj[StringTable.CachedText157()] is not null)
            {
                RemoveBuildForm(setObj, obj);
                return;
            }

            ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, StringTable.StringAt3577(), FormattableStringFactory.Create(StringTable.StringAt3578(), code, code), null);
            RemoveBuildForm(setObj, obj);
            return;
        }

        // 前回の機械座標値。なければ機械状態の機械座標値。
        var prevV = ProgramXyzUtil.FindPreviousMc(syntaxPieceNode) ?? TryGetPlcMachinePosition(obj) ?? vec3d_t.Zero;

        var incSetting = obj[StringTable.GetString462()]?.AsObject();
        // A missing axis keeps the previous value. Example: with previous X=10 and value 5, the
        // incremental marker gives 15, absolute gives 5, and an absent value gives 10.
        double ResolveAxis(string key, double? value, double prev)
        {
            if(!value.HasValue) return prev;
            if(incSetting?[key]?.GetValue<string>() == StringTable.GetString463())
                return prev + value.Value;
            return value.Value;
        }

        // When only pre-existing machine-coordinate values let execution reach here, every axis
        // resolves to the previous position.
        var targetMc = new vec3d_t(
            ResolveAxis(StringTable.CachedText152(), x, prevV.X),
            ResolveAxis(StringTable.CachedText153(), y, prevV.Y),
            ResolveAxis(StringTable.CachedText154(), z, prevV.Z));
        // The machine position is written before the transform step, which reads its transform
        // from the same object.
        SoftNcUtil.SetVec3d(obj, StringTable.GetString442(), targetMc);

        var transform = TransformationUtil.GetComposedTransform(obj);
        // The program position depends on whatever composed transform the object holds at this
        // point.
        var newPl = targetMc * transform.GetInverse();
        SoftNcUtil.SetVec3d(obj, StringTable.GetString553(), newPl);
        
        var selectFlag = FindSelectFlag(setObj);
        if(selectFlag is not null)
        {
            // The flag is removed from the array after it is stored, so it is not consumed twice.
            obj[StringTable.GetString520()] = new JsonObject
            {
                [StringTable.GetString447()] = selectFlag
            };
            SoftNcUtil.RemoveFlagFromArray(setObj, selectFlag);
        }

        // Without a flag here, the previous piece's selection carries forward. A null selection or
        // the first select flag counts as the default.
        var selectCode = obj[StringTable.GetString520()]?.AsObject()?[StringTable.GetString447()]?.GetValue<string>()
                      ?? FindPreviousSelectCode(syntaxPieceNode);
        var isDefaultSelect = selectCode is null ||
                              selectCode.Equals(StringTable.GetString516(), StringComparison.OrdinalIgnoreCase);

        obj[StringTable.CachedText294()] = new JsonObject
        {
            [StringTable.CachedText295()] = StringTable.GetString459(),
            [StringTable.GetString454()] = isDefaultSelect,
            [StringTable.GetString447()] = code
        };

        // Cleanup runs on every path that got past FindCode.
        RemoveBuildForm(setObj, obj);
    }

    /// <summary>入力エレメントから解析済みの値を除去する。</summary>
    void RemoveBuildForm(JsonObject setObj, JsonObject obj)
    {
        // All supported codes are removed, not just the matched one. Empty entries of obj are then
        // pruned.
        setObj.Remove(StringTable.CachedText152());
        setObj.Remove(StringTable.CachedText153());
        setObj.Remove(StringTable.CachedText154());
        foreach(var code in SupportedCodes)
            SoftNcUtil.RemoveFlagFromArray(setObj, code);
        SoftNcUtil.PruneEmptyEntries(obj);
    }

    /// <summary>機械座標値のいずれかを持つか。</summary>
    static bool TryHasValue(JsonObject obj)
    {
        // Without a machine-coordinate object, the piece has no values.
        if(obj[StringTable.GetString442()] is not JsonObject mcObj)
            return false;
        foreach(var key in s_mcValueKeys)
        {
            if(mcObj[key] is not null)
                return true;
        }
        return false;
    }

    static vec3d_t? TryGetPlcMachinePosition(JsonObject obj)
    {
        var v = SoftNcUtil.GetMachineStateVec3d(obj, StringTable.GetString442());
        // A NaN in any component counts as having no position.
        if(v.HasValue && !double.IsNaN(v.Value.X) && !double.IsNaN(v.Value.Y) && !double.IsNaN(v.Value.Z))
            return v.Value;
        return null;
    }

    static string? FindSelectFlag(JsonObject? setObj)
    {
        // The first array entry that matches wins, and the canonical candidate spelling is
        // returned rather than the input spelling.
        var flags = setObj?[StringTable.CachedText306()] as JsonArray;
        if(flags is null) return null;
        foreach(var n in flags)
        {
            var flag = n?.GetValue<string>();
            if(flag is null) continue;
            foreach(var candidate in s_selectFlags)
            {
                if(flag.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }
        return null;
    }

    string? FindCode(JsonObject? setObj)
    {
        var codeArray = setObj?[StringTable.CachedText306()] as JsonArray;
        if(codeArray is null) return null;

        // The outer loop runs over SupportedCodes, so list order sets the priority. The
        // candidate's spelling is returned.
        foreach(var candidate in SupportedCodes)
        {
            foreach(var n in codeArray)
            {
                var code = n?.GetValue<string>();
                if(code is not null && code.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Only the immediately previous piece is consulted, with no walk further back.
    /// </summary>
    static string? FindPreviousPlc(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
        => syntaxPieceNode.Previous?.Value.JsonObject[StringTable.GetString510()]?.AsObject()?[StringTable.GetString447()]?.GetValue<string>();

    static string? FindPreviousSelectCode(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
        => syntaxPieceNode.Previous?.Value.JsonObject[StringTable.GetString520()]?.AsObject()?[StringTable.GetString447()]?.GetValue<string>();
}
