/*
 * Extracts I-prefixed incremental axis words from unparsed text. Each value is recorded in a
 * parsing section, and the axis is marked as dynamic in the block. The circle and cycle-call
 * syntaxes both call this, each passing its own section path and tag pool.
 */
using Hi.Common;
using Hi.Common.NamedTagValueUtils.MatchDelegatorImpls;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public static class HeidenhainIncrementalAxisWordUtil
{
    #region 상수

    // 증분값을 나타내는 HEIDENHAIN 주소 접두어
    public const string Prefix = "I";

    #endregion

    #region 공개 static

    /// <summary>
    /// HEIDENHAIN의 IX, IY, IZ 주소를 파싱하여 jo의 parsing 노드에 적재한다.
    /// </summary>
    /// <param name="block">block 경로 JSON 객체</param>
    /// <param name="parsing">parsing 경로 JSON 객체</param>
    /// <param name="sectionPath">Parsing 하위 섹션 경로</param>
    /// <param name="unparsedText">파싱되지 않은 텍스트</param>
    /// <param name="axisTags">축 태그 풀</param>
    public static void GrabIncrementalAxisWords(
        JsonObject block, JsonObject parsing, IEnumerable<string> sectionPath, ref string unparsedText, IEnumerable<string> axisTags)
    {
        // The tags are materialised once because they are enumerated twice, once for grabbing and
        // once for the lookup below.
        var axisTagList = axisTags.ToList();

        var tagValList = NcSyntaxUtil.GrabTagValue(
            ref unparsedText,
            axisTagList.Select(d => Prefix + d),
            NcSyntaxUtil.CrossTagValueSeperateRegex,
            false);

        // When no words are found, neither section is created.
        if (tagValList.Count == 0) return;


        var parsingSection = JsonUtil.CallJsonObjectByPath(parsing, sectionPath);

        var dynAxSection = JsonUtil.CallJsonObjectByPath(block, [HeiParsingSyntaxsStaticHelper.DynAxis]);


        foreach (var tagVal in tagValList)
        {
            var tag = tagVal.Tag[Prefix.Length..];
            // Maps the stripped tag back to the pool's spelling, ignoring case, so "ix" is stored
            // under "X".
            var jsonTag = axisTagList.First(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));

            parsingSection[jsonTag] = FloatTagValueSyntax.ToFloat(tagVal.Value);
            dynAxSection[jsonTag] = HeiParsingSyntaxsStaticHelper.DynAxVal;
        }
    }

    #endregion
}
