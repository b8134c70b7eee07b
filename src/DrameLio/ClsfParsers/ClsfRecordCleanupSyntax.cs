/*
 * Final cleanup for a parsed CLSF record: every piece that still holds a command word has its
 * record removed, and the cases differ only in the diagnostic produced. Words in the
 * ClsfRunnerConfig's ExcludedWords are removed silently. UndefinedKey2 and UndefinedKey3 records
 * are removed with a configuration warning or message. Any other word is removed with a validation
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
#nullable enable
namespace DrameLio.ClsfParsers;

public class ClsfRecordCleanupSyntax : ISituNcSyntax
{
    public static void Reg(XFactory? factory = null)
    {
        (factory ?? XFactory.Default).Generators.TryAdd(
            XName,
            static (d, b, f, p, _) => new ClsfRecordCleanupSyntax());
    }

    public static string XName => nameof(ClsfRecordCleanupSyntax);

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName);

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;
        var clsfRecord = JsonNodeExtensions.GetChildObject(jo);
        string? commandWord = JsonNodeExtensions.GetString(clsfRecord);
        // Pieces without a command word, such as blank blocks, are left untouched.
        if (commandWord is null) return;

        // With no dependency list, or no ClsfRunnerConfig in it, a fresh config supplies the
        // default excluded words.
        var runnerConfig = ncDependencyList?.OfType<ClsfRunnerConfig>().FirstOrDefault()
                           ?? new ClsfRunnerConfig();

        // Matching ignores case, so a record word 'mode' is dropped by the default 'MODE' entry.
        if (runnerConfig.ExcludedWords.Any(w => string.Equals(w, commandWord, StringComparison.OrdinalIgnoreCase)))
        {
            JsonNodeExtensions.RemoveChild(jo);
            return;
        }

        if (string.Equals(commandWord, ISituNcSyntax.UndefinedKey2, StringComparison.OrdinalIgnoreCase))
        {
            var secondWord = JsonNodeExtensions.GetStringAt(
                JsonNodeExtensions.GetOrCreateArray(clsfRecord), 0)?.Trim().ToUpperInvariant();
            // The unit taken from the first parameter is trimmed and upper-cased first. Only
            // MACHIN is removed without a warning; a missing parameter gives a null unit, which
            // also warns.
            if (secondWord is not "MACHIN")
                ncDiagnosticProgress.ConfigurationWarningFmt(
                    syntaxPieceNode.Value, nameof(ISituNcSyntax.UndefinedKey2),
                    $"雑な定数定義は無視します。単位{secondWord}の指定は不充分だと思われます。");
            JsonNodeExtensions.RemoveChild(jo);
            return;
        }
        if (string.Equals(commandWord, ISituNcSyntax.UndefinedKey3, StringComparison.OrdinalIgnoreCase))
        {
            ncDiagnosticProgress.ConfigurationMessage(syntaxPieceNode.Value, nameof(ISituNcSyntax.UndefinedKey3), "毎回の工具交換前に、2工具目が1工具目に乗っていればOKとします。");
            JsonNodeExtensions.RemoveChild(jo);
            return;
        }
        // Every word not handled above reaches this point, so the record is removed here too.
        ncDiagnosticProgress.ValidationWarningFmt(syntaxPieceNode.Value, nameof(ISituNcSyntax.UndefinedKey),
            $"未定義のCLSFレコード名'{commandWord}'はバグを招くので、消去します。");
        JsonNodeExtensions.RemoveChild(jo);
    }
}
