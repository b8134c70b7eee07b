/*
 * Works out how long a syntax piece in a lazily linked list should wait, from a JSON object stored
 * on that piece. ResolveDuration takes the raw value from ComputeRawDuration, clamps it between
 * zero and MaxDuration, and reports which way it was clamped through a ToolShape value. The raw
 * value is either a duration string parsed directly or a recorded time minus an anchor time, which
 * FindAnchorObject finds by walking back through earlier nodes. Parsing goes through
 * TryParseTimeOrDate, which tries a TimeSpan before a DateTime; a TimeSpan result is turned into a
 * time on the default date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Hi;
using Hi.Common.Collections;
using Hi.Mapping;
using Hi.NcParsers.Syntaxs;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.ComponentModel.DataAnnotations;

using App.Localization;

namespace App.Motion
{
    internal static class PieceTiming
    {
        /// <summary>
        /// Upper bound for ResolveDuration; larger raw values are cut down to this.
        /// </summary>
        public static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(1);

        /// <summary>获取待续时长。
        /// </summary>
        /// <param name="aa">线性节点。</param>
        /// <returns>待续时长。</returns>
        public static TimeSpan ResolveDuration(LazyLinkedListNode<SyntaxPiece> aa) =>
            ResolveDuration(aa, out _, out _);

        /// <summary>获取待续时长。
        /// </summary>
        /// <param name="aa">线性节点。</param>
        /// <param name="ab">理论值（未截取）。</param>
        /// <param name="ac">如何截取。</param>
        /// <returns>返回截取后的值。</returns>
        public static TimeSpan ResolveDuration(LazyLinkedListNode<SyntaxPiece> aa, out TimeSpan ab, out ToolShape ac)
        {
            ab = ComputeRawDuration(aa);

            // A raw value of 90 seconds returns one minute, while ab still holds 90 seconds and ac
            // is FormBeta.
            if (ab > MaxDuration)
            {
                ac = ToolShape.FormBeta;
                return MaxDuration;
            }

            // A negative value, such as a recorded time earlier than its anchor, returns zero with
            // FormGamma.
            if (ab < TimeSpan.Zero)
            {
                ac = ToolShape.FormGamma;
                return TimeSpan.Zero;
            }

            ac = ToolShape.FormAlpha;

            return ab;
        }

        /// <summary>获取待续时长。
        /// 不截取超出最大（最小）时长的值。
        /// </summary>
        /// <param name="aa">线性节点。</param>
        /// <returns>待续时长。</returns>
        private static TimeSpan ComputeRawDuration(LazyLinkedListNode<SyntaxPiece> aa)
        {
            // A node whose JSON lacks this object has no wait, so the result is zero.
            JsonObject ab = aa.Value.JsonObject[StringTable.CachedText201()]?.AsObject();

            if (ab is null)
            {
                return TimeSpan.Zero;
            }

            /* 转换存储在时长中的字符串。
             */
            string ac = GetString(ab, StringTable.CachedText202())?.Replace(StringTable.CachedText203(), StringTable.CachedText17());

            // A directly stored duration wins; the recorded-time path is tried only when this
            // string is missing or does not parse.
            if ((!string.IsNullOrEmpty(ac))
                && TimeSpan.TryParse(ac, CultureInfo.InvariantCulture, out TimeSpan ad))
            {
                return ad;
            }

            /* 提取记录的等待时间。
             */
            if (TryReadDate(ab, out DateTime ae, out _))
            {
                /* 从记录的等待时间中减去开始计时的时间。
                 */
                DateTime? af = FindAnchorTime(aa);

                // A recorded 00:00:40 and an anchor of 00:00:10, both read as durations on the
                // default date, give 30 seconds; with no anchor the result is zero.
                return (af is { } ag) ? (ae - ag) : TimeSpan.Zero;
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Null when no anchor object is found or its time value fails TryReadDate, which also adds
        /// the anchor's day count.
        /// </summary>
        public static DateTime? FindAnchorTime(LazyLinkedListNode<SyntaxPiece> aa) =>
            FindAnchorObject(aa, out _, out _, out bool ab) is not { } ac || (!TryReadDate(ac, out DateTime ad, out ab)) ? null : ad;

        /// <summary>按时序查找待续计时的消息的时间遥参。
        /// </summary>
        /// <param name="aa">线性节点。</param>
        /// <returns>待续计时起始时间所在的遥参。</returns>
        private static JsonObject? FindAnchorObject(LazyLinkedListNode<SyntaxPiece> aa, out TimeSpan ab, out DateTime ac, out bool ad)
        {
            ab = default;
            ac = default;
            ad = false;

            // The first node has no predecessor, so it never has an anchor.
            if (aa.Previous is not { } ae)
            {
                return null;
            }

            // The search starts at the previous node, not at the node itself.
            IEnumerable<LazyLinkedListNode<SyntaxPiece>> af = ae.EnumerateBack();

            foreach (var ag in af)
            {
                JsonObject ah = ag.Value.JsonObject;

                // A node carrying this key ends the search with no anchor, even if nodes further
                // back would match.
                if (ah[StringTable.CachedText204()] is not null)
                {
                    return null;
                }

                JsonObject ai = ah[StringTable.CachedText201()]?.AsObject();

                // The first object with a parseable time becomes the anchor, and the out values
                // come from that parse.
                if ((ai is not null)
                    && TryParseTimeOrDate(GetString(ai, StringTable.CachedText205()), out ab, out ac, out ad))
                {
                    return ai;
                }
            }

            return null;
        }

        /// <summary>
        /// Yields zero unless both the given string and the anchor parse as durations and pass the
        /// MappingUtil.A checks.
        /// </summary>
        public static int ComputeDayOffset(LazyLinkedListNode<SyntaxPiece> aa, string ab)
        {
            if (!TryParseTimeOrDate(ab, out TimeSpan ac, out _, out bool ad)
                || (!ad || (!MappingUtil.A(ac))))
            {
                return 0;
            }

            JsonObject? ae = FindAnchorObject(aa, out TimeSpan af, out _, out bool ag);

            return ((ae is null) || (!ag) || (!MappingUtil.A(af)))
                ? 0
                : MappingUtil.A(ac, af, GetDayCount(ae));
        }

        /// <summary>获取同时执行的天数。
        /// </summary>
        /// <param name="aa">测定遥参的值。</param>
        /// <returns>同时执行的天数。</returns>
        private static int GetDayCount(JsonObject aa) =>
            (((aa?[StringTable.CachedText206()]) is not JsonValue ab) || (!ab.TryGetValue(out int ac)))
                ? 0
                : ac;
        /// <summary>
        /// A duration such as "10:00:00" with a day count of 2 becomes the default date plus 2 days
        /// and 10 hours; a date string is returned as parsed, without the day count.
        /// </summary>
        public static bool TryReadDate(JsonObject aa, out DateTime ab, out bool ac)
        {
            if (!TryParseTimeOrDate(GetString(aa, StringTable.CachedText205()), out TimeSpan ad, out ab, out ac))
            {
                return false;
            }

            if (ac)
            {
                ab = default(DateTime) + ad;

                // A missing, zero or negative day count adds nothing.
                if (GetDayCount(aa) is int ae and > 0)
                {
                    ab += new TimeSpan(ae, 0, 0, 0);
                }
            }

            return true;
        }

        /// <summary>
        /// Null when the object is null, the key is missing, or the value is not a string.
        /// </summary>
        private static string? GetString(JsonObject aa, string ab) =>
            ((aa?[ab]) is not JsonValue ac || (!ac.TryGetValue(out string ad))) ? null : ad;

        /// <summary>
        /// "1.02:00:00" becomes the default date plus one day and two hours, so only 02:00 survives
        /// as the time of day.
        /// </summary>
        public static bool TryParseTime(string aa, out TimeSpan ab)
        {
            if (TryParseDate(aa, out DateTime ac))
            {
                ab = ac.TimeOfDay;

                return true;
            }

            ab = default;

            return false;
        }

        public static bool TryParseDate(string aa, out DateTime ab)
        {
            if (!TryParseTimeOrDate(aa, out TimeSpan ac, out ab, out bool ad))
            {
                return false;
            }

            // Unlike TryReadDate, no day count is added here.
            if (ad)
            {/* 由于合并为某一时刻会影响代码的简洁性，先用这种偏冗余的方案先凑活。
              * 如果有必要则再优化。
              */
                ab = default(DateTime) + ac;
            }

            return true;
        }

        /// <summary>
        /// 将字符串解析为时长或时刻。
        /// </summary>
        /// <param name="aa">待解析的字符串。</param>
        /// <param name="ab">解析出的时长。</param>
        /// <param name="ac">解析出的时刻。</param>
        /// <param name="ad">是否解析为时长。</param>
        /// <returns>是否解析成功。</returns>
        private static bool TryParseTimeOrDate(string aa, out TimeSpan ab, out DateTime ac, out bool ad)
        {
            ab = default;
            ac = default;
            ad = false;

            if (string.IsNullOrEmpty(aa))
            {
                return false;
            }

            // Applies the same replacement as ComputeRawDuration before either parse.
            aa = aa.Replace(StringTable.CachedText203(), StringTable.CachedText17());

            // TimeSpan is tried first, so a value like "12:30" reads as a duration, not as a time
            // of day.
            if (TimeSpan.TryParse(aa, CultureInfo.InvariantCulture, out ab))
            {
                ad = true;

                return true;
            }

            return DateTime.TryParse(aa, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind, out ac);
        }
    }
}
