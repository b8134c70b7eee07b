using System.Numerics;

namespace Hi.Common.Collections
{
    /// <summary>
    /// Searches and interpolations on lists sorted ascending by a key.
    /// </summary>
    public static class ListUtil
    {
        /// <summary>How a value outside the key range of the list is obtained.</summary>
        public enum OuterPolationMode
        {
            /// <summary>The value of the nearest end item.</summary>
            ConstantOutside,
            /// <summary>Extrapolated along the end segment.</summary>
            FollowOuterSlope,
        }

        /// <summary>Binary search over <paramref name="count"/> sorted items; <paramref name="compareAt"/> compares item i to the key.</summary>
        internal static SearchResult Search(int count, Func<int, int> compareAt, bool ceil, ref int index)
        {
            int lo = 0, hi = count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (compareAt(mid) < 0) lo = mid + 1;
                else hi = mid;
            }
            // lo: first item not below the key
            if (lo < count && compareAt(lo) == 0)
            {
                if (!ceil)
                    while (lo + 1 < count && compareAt(lo + 1) == 0) lo++;
                index = lo;
                return SearchResult.Exact;
            }
            index = ceil ? (lo < count ? lo : -1) : lo - 1;
            if (index >= 0) return SearchResult.Approx;
            return ceil ? SearchResult.LackOfRightValue : SearchResult.LackOfLeftValue;
        }

        /// <summary>Index of the first item whose key is not below <paramref name="key"/>.</summary>
        public static SearchResult GetCeilIndex<T, K>(this List<T> list, K key, Func<T, K> selector, ref int index) where K : IComparable<K>
            => Search(list.Count, i => selector(list[i]).CompareTo(key), true, ref index);

        /// <summary>Index of the last item whose key is not above <paramref name="key"/>.</summary>
        public static SearchResult GetFloorIndex<T, K>(this List<T> list, K key, Func<T, K> selector, ref int index) where K : IComparable<K>
            => Search(list.Count, i => selector(list[i]).CompareTo(key), false, ref index);

        /// <summary>
        /// Items with the key in [<paramref name="begin"/>, <paramref name="end"/>];
        /// with <paramref name="withOuterBegin"/>/<paramref name="withOuterEnd"/> also the nearest item beyond each boundary.
        /// </summary>
        public static List<T> GetListByKeyBoundary<K, T>(this List<T> list, Func<T, K> selector,
            K begin, bool withOuterBegin, K end, bool withOuterEnd) where K : IComparable<K>
        {
            int b = 0, e = 0;
            if (Search(list.Count, i => selector(list[i]).CompareTo(begin), true, ref b) == SearchResult.LackOfRightValue)
                b = list.Count;
            if (withOuterBegin && b > 0 && (b == list.Count || selector(list[b]).CompareTo(begin) > 0))
                b--;
            Search(list.Count, i => selector(list[i]).CompareTo(end), false, ref e);
            if (withOuterEnd && e < list.Count - 1 && (e < 0 || selector(list[e]).CompareTo(end) < 0))
                e++;
            return e >= b ? list.GetRange(b, e - b + 1) : new List<T>();
        }

        /// <summary>Value at the key <paramref name="value"/>, linearly interpolated between the neighbouring items.</summary>
        public static T GetInterpolatedValue<T>(this List<T> list, double value, Func<T, double> selector,
            OuterPolationMode outerPolationMode = default)
            where T : IAdditionOperators<T, T, T>, IMultiplyOperators<T, double, T>
            => GetInterpolatedValue<T, double>(list, value, selector, outerPolationMode);

        /// <summary>Value at the key <paramref name="value"/>, linearly interpolated between the neighbouring items.</summary>
        public static T GetInterpolatedValue<T, K>(this List<T> list, K value, Func<T, K> selector,
            OuterPolationMode outerPolationMode = default)
            where T : IAdditionOperators<T, T, T>, IMultiplyOperators<T, double, T>
            where K : IComparable<K>, ISubtractionOperators<K, K, K>, IDivisionOperators<K, K, double>
        {
            if (list == null || list.Count == 0) return default;
            if (list.Count == 1) return list[0];
            int i = 0;
            Search(list.Count, n => selector(list[n]).CompareTo(value), false, ref i);
            i = Math.Clamp(i, 0, list.Count - 2);
            K k0 = selector(list[i]), k1 = selector(list[i + 1]);
            if (outerPolationMode == OuterPolationMode.ConstantOutside)
            {
                if (value.CompareTo(k0) <= 0) return list[i];
                if (value.CompareTo(k1) >= 0) return list[i + 1];
            }
            if (k1.CompareTo(k0) == 0) return list[i + 1];
            double r = (value - k0) / (k1 - k0);
            return list[i] * (1 - r) + list[i + 1] * r;
        }

        /// <summary>
        /// Items with the key in [<paramref name="head"/>, <paramref name="tail"/>], with items interpolated
        /// at the head and the tail where the list crosses them.
        /// </summary>
        public static List<T> GetSubListWithInterpolatedHeadAndTail<T>(IReadOnlyList<T> list, double head, double tail,
            Func<T, double> selector, Func<T, T, T> add, Func<T, double, T> scale)
        {
            var ret = new List<T>();
            if (list == null) return ret;
            T Lerp(T a, T b, double r) => add(scale(a, 1 - r), scale(b, r));
            for (int i = 0; i < list.Count; i++)
            {
                double k = selector(list[i]);
                if (i > 0)
                {
                    double kp = selector(list[i - 1]);
                    if (kp < head && k > head) ret.Add(Lerp(list[i - 1], list[i], (head - kp) / (k - kp)));
                    if (kp < tail && k > tail) ret.Add(Lerp(list[i - 1], list[i], (tail - kp) / (k - kp)));
                }
                if (k >= head && k <= tail) ret.Add(list[i]);
            }
            return ret;
        }

        /// <summary>Items with the key up to <paramref name="tail"/>, with an item interpolated at the tail.</summary>
        public static List<T> GetSubListWithInterpolatedTail<T>(IReadOnlyList<T> list, double tail, Func<T, double> selector)
            where T : IAdditionOperators<T, T, T>, IMultiplyOperators<T, double, T>
            => GetSubListWithInterpolatedHeadAndTail(list, double.NegativeInfinity, tail, selector, (a, b) => a + b, (a, s) => a * s);
    }
}
