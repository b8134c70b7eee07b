/*
 * Parses a Heidenhain BLK FORM block into a blockForm JSON object. Build returns unless the
 * statement begins with "BLK FORM", which is checked by SoftNcUtil.GrabFlag, a method that takes
 * the statement by ref. It then pulls out an "IMP<2" stock marker and a STATUS number. Finally
 * NcSyntaxUtil.SetSetup reads the tags in BlkFormTagList, converting values with
 * FloatTagSetupSyntax.ToFloat, and the remaining statement is stored.
 */
using System;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs;

public class HeidenhainBlkFormSyntax : INcSyntax
{
    /// <summary>
    /// These are the tag names handed to SetSetup. Values under these tags become numbers when they
    /// parse as invariant-culture floats.
    /// </summary>
    public static readonly string[] BlkFormTagList =
    [
        Constants.str_minX, Constants.str_minY, Constants.str_minZ, Constants.str_maxX
      , Constants.str_maxY, Constants.str_maxZ, Constants.str_typeChinese
    ];

    public string Name => NcSyntaxNames.HeidenhainBlkForm;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        var statementString = jsonObject[Constants.str_statement]?.GetValue<string>();
        if (statementString == null)
            return;

        if (!SoftNcUtil.GrabFlag(ref statementString, @"^\s*" + Regex.Escape("BLK FORM")))
            return;
        var myFoundObject = JsonUtil.CallJsonObjectByPath(jsonObject, [Constants.str_blockForm]);

        var regStock = Regex.Match(statementString, "IMP<2", RegexOptions.IgnoreCase);
        if (regStock.Success)
        {
            // The marker is matched case-insensitively but always stored upper-cased.
            myFoundObject[Constants.str_stock] = regStock.Value.Trim().ToUpper();
            statementString                    = statementString.Replace(regStock.Value, "");
        }

        var regStatus = Regex.Match(statementString, "STATUS[^0-9]*([0-9]+)", RegexOptions.IgnoreCase);
        if (regStatus.Success)
        {
            myFoundObject[Constants.str_status] = regStatus.Groups[1].Value.ToUpper();
            // Everything up to the end of the STATUS number is discarded, not only the match
            // itself. For example, "STATUS 12 X+0" gives status "12" and leaves " X+0".
            statementString                     = statementString.Substring(regStatus.Index + regStatus.Length);
        }

        NcSyntaxUtil.SetSetup(
            jsonObject, new[] { Constants.str_blockForm }, ref statementString, BlkFormTagList
          , Constants.str_cl, FloatTagSetupSyntax.ToFloat
        );

        SoftNcUtil.SetJsonObject(jsonObject, statementString);
    }
}
