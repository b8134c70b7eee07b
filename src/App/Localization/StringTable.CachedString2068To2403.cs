/*
 * Each method returns one entry of a text table: it reads the CachedStrings array at its own
 * number and, only when that slot is null, calls DecodeAndCache with that number, a start value
 * and a length, then returns what that call gives back. CachedStrings is the only state these
 * methods share, and this code reads it but never assigns to it. The entries sit back to back:
 * each start equals the previous start plus the previous length, so the 336 entries here cover
 * 74124 up to 82258, which is 8134 units in all. The methods need no call order; any getter may be
 * called first.
 */
namespace App.Localization
{
   internal partial class StringTable
  {
#region String Methods

#region Get Methods

/// <summary>
/// Every getter follows one pattern: it takes no parameters and reads its own slot of
/// CachedStrings. For 2068 the start is 74124 and the length is 35, the lowest start in this range.
/// </summary>
public static string CachedString2068()
{
  // The ?? operator evaluates its right side only when the left side is null, so a non-null slot
  // is returned without any call to DecodeAndCache.
  return CachedStrings[2068] ?? DecodeAndCache(2068, 74124, 35);
}

/// <summary>
/// The starts chain from the entry above: 74124 + 35 = 74159, which is exactly the start used here,
/// so the two entries have no gap and no overlap.
/// </summary>
public static string CachedString2069()
{
  // The first argument must stay equal to the index read on the left. If the two differ, the
  // method checks one slot but passes a different number along.
  return CachedStrings[2069] ?? DecodeAndCache(2069, 74159, 13);
}

public static string CachedString2070()
{
  // 74172 is 74159 + 13, the start of 2069 plus its length. Every later entry keeps this rule, so
  // an edited start can be checked against its neighbour.
  return CachedStrings[2070] ?? DecodeAndCache(2070, 74172, 10);
}

public static string CachedString2071()
{
  // At 101 units this entry runs from 74182 to 74283, which is where 2072 begins.
  return CachedStrings[2071] ?? DecodeAndCache(2071, 74182, 101);
}

public static string CachedString2072()
{
  // 74283 + 100 = 74383, the start given to 2073, so 2071 and 2072 together take 201 units.
  return CachedStrings[2072] ?? DecodeAndCache(2072, 74283, 100);
}

public static string CachedString2073()
{
  // A length of 5 moves the next start only to 74388, the value 2074 receives.
  return CachedStrings[2073] ?? DecodeAndCache(2073, 74383, 5);
}

public static string CachedString2074()
{
  return CachedStrings[2074] ?? DecodeAndCache(2074, 74388, 14);
}

public static string CachedString2075()
{
  return CachedStrings[2075] ?? DecodeAndCache(2075, 74402, 14);
}

public static string CachedString2076()
{
  return CachedStrings[2076] ?? DecodeAndCache(2076, 74416, 13);
}

public static string CachedString2077()
{
  return CachedStrings[2077] ?? DecodeAndCache(2077, 74429, 6);
}

public static string CachedString2078()
{
  return CachedStrings[2078] ?? DecodeAndCache(2078, 74435, 11);
}

public static string CachedString2079()
{
  return CachedStrings[2079] ?? DecodeAndCache(2079, 74446, 14);
}

public static string CachedString2080()
{
  // 74460 + 13 = 74473 for 2081. Lengths between 10 and 20 are the most common size in this range.
  return CachedStrings[2080] ?? DecodeAndCache(2080, 74460, 13);
}

public static string CachedString2081()
{
  return CachedStrings[2081] ?? DecodeAndCache(2081, 74473, 10);
}

public static string CachedString2082()
{
  return CachedStrings[2082] ?? DecodeAndCache(2082, 74483, 19);
}

public static string CachedString2083()
{
  return CachedStrings[2083] ?? DecodeAndCache(2083, 74502, 10);
}

public static string CachedString2084()
{
  return CachedStrings[2084] ?? DecodeAndCache(2084, 74512, 26);
}

public static string CachedString2085()
{
  // 2084 starts at 74512 and takes 26 units, ending at 74538, which is where this entry begins.
  return CachedStrings[2085] ?? DecodeAndCache(2085, 74538, 15);
}

public static string CachedString2086()
{
  return CachedStrings[2086] ?? DecodeAndCache(2086, 74553, 14);
}

public static string CachedString2087()
{
  return CachedStrings[2087] ?? DecodeAndCache(2087, 74567, 11);
}

public static string CachedString2088()
{
  return CachedStrings[2088] ?? DecodeAndCache(2088, 74578, 6);
}

public static string CachedString2089()
{
  return CachedStrings[2089] ?? DecodeAndCache(2089, 74584, 17);
}

public static string CachedString2090()
{
  return CachedStrings[2090] ?? DecodeAndCache(2090, 74601, 19);
}

public static string CachedString2091()
{
  return CachedStrings[2091] ?? DecodeAndCache(2091, 74620, 13);
}

public static string CachedString2092()
{
  return CachedStrings[2092] ?? DecodeAndCache(2092, 74633, 17);
}

public static string CachedString2093()
{
  // 74650 + 18 = 74668, the start of 2094. Changing any length here would require moving every
  // later start by the same amount.
  return CachedStrings[2093] ?? DecodeAndCache(2093, 74650, 18);
}

public static string CachedString2094()
{
  return CachedStrings[2094] ?? DecodeAndCache(2094, 74668, 12);
}

public static string CachedString2095()
{
  return CachedStrings[2095] ?? DecodeAndCache(2095, 74680, 19);
}

public static string CachedString2096()
{
  return CachedStrings[2096] ?? DecodeAndCache(2096, 74699, 17);
}

public static string CachedString2097()
{
  return CachedStrings[2097] ?? DecodeAndCache(2097, 74716, 20);
}

public static string CachedString2098()
{
  return CachedStrings[2098] ?? DecodeAndCache(2098, 74736, 14);
}

public static string CachedString2099()
{
  // A length of 31 takes the next start from 74750 to 74781, which 2100 uses.
  return CachedStrings[2099] ?? DecodeAndCache(2099, 74750, 31);
}

public static string CachedString2100()
{
  // 2100 covers 74781 to 74797. The entry after it is much longer.
  return CachedStrings[2100] ?? DecodeAndCache(2100, 74781, 16);
}

public static string CachedString2101()
{
  // At 190 units this entry spans 74797 to 74987, about as much as eight average entries in this
  // range. The next start, 74987, matches 2102.
  return CachedStrings[2101] ?? DecodeAndCache(2101, 74797, 190);
}

public static string CachedString2102()
{
  return CachedStrings[2102] ?? DecodeAndCache(2102, 74987, 17);
}

public static string CachedString2103()
{
  return CachedStrings[2103] ?? DecodeAndCache(2103, 75004, 8);
}

public static string CachedString2104()
{
  return CachedStrings[2104] ?? DecodeAndCache(2104, 75012, 28);
}

public static string CachedString2105()
{
  return CachedStrings[2105] ?? DecodeAndCache(2105, 75040, 24);
}

public static string CachedString2106()
{
  return CachedStrings[2106] ?? DecodeAndCache(2106, 75064, 20);
}

public static string CachedString2107()
{
  return CachedStrings[2107] ?? DecodeAndCache(2107, 75084, 28);
}

public static string CachedString2108()
{
  return CachedStrings[2108] ?? DecodeAndCache(2108, 75112, 20);
}

public static string CachedString2109()
{
  return CachedStrings[2109] ?? DecodeAndCache(2109, 75132, 20);
}

public static string CachedString2110()
{
  return CachedStrings[2110] ?? DecodeAndCache(2110, 75152, 9);
}

public static string CachedString2111()
{
  // 75161 + 69 = 75230, the start of 2112.
  return CachedStrings[2111] ?? DecodeAndCache(2111, 75161, 69);
}

public static string CachedString2112()
{
  return CachedStrings[2112] ?? DecodeAndCache(2112, 75230, 32);
}

public static string CachedString2113()
{
  return CachedStrings[2113] ?? DecodeAndCache(2113, 75262, 30);
}

public static string CachedString2114()
{
  return CachedStrings[2114] ?? DecodeAndCache(2114, 75292, 29);
}

public static string CachedString2115()
{
  return CachedStrings[2115] ?? DecodeAndCache(2115, 75321, 56);
}

public static string CachedString2116()
{
  // Only 2 units here, so the start moves from 75377 to 75379, the value 2117 receives.
  return CachedStrings[2116] ?? DecodeAndCache(2116, 75377, 2);
}

public static string CachedString2117()
{
  // 75379 + 70 = 75449, and 75449 + 51 = 75500 for 2119, so 2117 and 2118 together cover 121
  // units.
  return CachedStrings[2117] ?? DecodeAndCache(2117, 75379, 70);
}

public static string CachedString2118()
{
  return CachedStrings[2118] ?? DecodeAndCache(2118, 75449, 51);
}

public static string CachedString2119()
{
  // 4 units from 75500 bring the next start to 75504 for 2120.
  return CachedStrings[2119] ?? DecodeAndCache(2119, 75500, 4);
}

public static string CachedString2120()
{
  return CachedStrings[2120] ?? DecodeAndCache(2120, 75504, 9);
}

public static string CachedString2121()
{
  // 75513 + 3 = 75516, the start 2122 uses.
  return CachedStrings[2121] ?? DecodeAndCache(2121, 75513, 3);
}

public static string CachedString2122()
{
  return CachedStrings[2122] ?? DecodeAndCache(2122, 75516, 34);
}

public static string CachedString2123()
{
  return CachedStrings[2123] ?? DecodeAndCache(2123, 75550, 11);
}

public static string CachedString2124()
{
  return CachedStrings[2124] ?? DecodeAndCache(2124, 75561, 45);
}

public static string CachedString2125()
{
  // 137 units run from 75606 to 75743, the start of 2126.
  return CachedStrings[2125] ?? DecodeAndCache(2125, 75606, 137);
}

public static string CachedString2126()
{
  return CachedStrings[2126] ?? DecodeAndCache(2126, 75743, 28);
}

public static string CachedString2127()
{
  return CachedStrings[2127] ?? DecodeAndCache(2127, 75771, 25);
}

public static string CachedString2128()
{
  return CachedStrings[2128] ?? DecodeAndCache(2128, 75796, 24);
}

public static string CachedString2129()
{
  // 47 units take this entry from 75820 to 75867. 2130 then adds 41 to reach 75908.
  return CachedStrings[2129] ?? DecodeAndCache(2129, 75820, 47);
}

public static string CachedString2130()
{
  return CachedStrings[2130] ?? DecodeAndCache(2130, 75867, 41);
}

public static string CachedString2131()
{
  // 98 units run from 75908 to 76006, the start passed by 2132.
  return CachedStrings[2131] ?? DecodeAndCache(2131, 75908, 98);
}

public static string CachedString2132()
{
  return CachedStrings[2132] ?? DecodeAndCache(2132, 76006, 25);
}

public static string CachedString2133()
{
  return CachedStrings[2133] ?? DecodeAndCache(2133, 76031, 19);
}

public static string CachedString2134()
{
  return CachedStrings[2134] ?? DecodeAndCache(2134, 76050, 37);
}

public static string CachedString2135()
{
  return CachedStrings[2135] ?? DecodeAndCache(2135, 76087, 28);
}

public static string CachedString2136()
{
  return CachedStrings[2136] ?? DecodeAndCache(2136, 76115, 46);
}

public static string CachedString2137()
{
  // A length of 1 is the shortest in this range. The next start is 76162, one past this one, so
  // even this entry fixes the position of every start after it.
  return CachedStrings[2137] ?? DecodeAndCache(2137, 76161, 1);
}

public static string CachedString2138()
{
  return CachedStrings[2138] ?? DecodeAndCache(2138, 76162, 13);
}

public static string CachedString2139()
{
  return CachedStrings[2139] ?? DecodeAndCache(2139, 76175, 16);
}

public static string CachedString2140()
{
  return CachedStrings[2140] ?? DecodeAndCache(2140, 76191, 9);
}

public static string CachedString2141()
{
  return CachedStrings[2141] ?? DecodeAndCache(2141, 76200, 13);
}

public static string CachedString2142()
{
  return CachedStrings[2142] ?? DecodeAndCache(2142, 76213, 10);
}

public static string CachedString2143()
{
  return CachedStrings[2143] ?? DecodeAndCache(2143, 76223, 24);
}

public static string CachedString2144()
{
  return CachedStrings[2144] ?? DecodeAndCache(2144, 76247, 37);
}

public static string CachedString2145()
{
  // 76284 + 5 = 76289, the start of 2146.
  return CachedStrings[2145] ?? DecodeAndCache(2145, 76284, 5);
}

public static string CachedString2146()
{
  return CachedStrings[2146] ?? DecodeAndCache(2146, 76289, 22);
}

public static string CachedString2147()
{
  return CachedStrings[2147] ?? DecodeAndCache(2147, 76311, 24);
}

public static string CachedString2148()
{
  return CachedStrings[2148] ?? DecodeAndCache(2148, 76335, 37);
}

public static string CachedString2149()
{
  return CachedStrings[2149] ?? DecodeAndCache(2149, 76372, 17);
}

public static string CachedString2150()
{
  return CachedStrings[2150] ?? DecodeAndCache(2150, 76389, 30);
}

public static string CachedString2151()
{
  return CachedStrings[2151] ?? DecodeAndCache(2151, 76419, 19);
}

public static string CachedString2152()
{
  return CachedStrings[2152] ?? DecodeAndCache(2152, 76438, 20);
}

public static string CachedString2153()
{
  return CachedStrings[2153] ?? DecodeAndCache(2153, 76458, 15);
}

public static string CachedString2154()
{
  return CachedStrings[2154] ?? DecodeAndCache(2154, 76473, 17);
}

public static string CachedString2155()
{
  return CachedStrings[2155] ?? DecodeAndCache(2155, 76490, 15);
}

public static string CachedString2156()
{
  // 76505 + 3 = 76508, the start given to 2157.
  return CachedStrings[2156] ?? DecodeAndCache(2156, 76505, 3);
}

public static string CachedString2157()
{
  return CachedStrings[2157] ?? DecodeAndCache(2157, 76508, 8);
}

public static string CachedString2158()
{
  return CachedStrings[2158] ?? DecodeAndCache(2158, 76516, 15);
}

public static string CachedString2159()
{
  return CachedStrings[2159] ?? DecodeAndCache(2159, 76531, 12);
}

public static string CachedString2160()
{
  return CachedStrings[2160] ?? DecodeAndCache(2160, 76543, 20);
}

public static string CachedString2161()
{
  return CachedStrings[2161] ?? DecodeAndCache(2161, 76563, 18);
}

public static string CachedString2162()
{
  return CachedStrings[2162] ?? DecodeAndCache(2162, 76581, 20);
}

public static string CachedString2163()
{
  return CachedStrings[2163] ?? DecodeAndCache(2163, 76601, 9);
}

public static string CachedString2164()
{
  return CachedStrings[2164] ?? DecodeAndCache(2164, 76610, 19);
}

public static string CachedString2165()
{
  // Like every getter, this one makes at most one call, DecodeAndCache, and only when its slot is
  // null. 76629 + 19 = 76648 for 2166.
  return CachedStrings[2165] ?? DecodeAndCache(2165, 76629, 19);
}

public static string CachedString2166()
{
  return CachedStrings[2166] ?? DecodeAndCache(2166, 76648, 18);
}

public static string CachedString2167()
{
  return CachedStrings[2167] ?? DecodeAndCache(2167, 76666, 11);
}

public static string CachedString2168()
{
  return CachedStrings[2168] ?? DecodeAndCache(2168, 76677, 10);
}

public static string CachedString2169()
{
  return CachedStrings[2169] ?? DecodeAndCache(2169, 76687, 12);
}

public static string CachedString2170()
{
  return CachedStrings[2170] ?? DecodeAndCache(2170, 76699, 31);
}

public static string CachedString2171()
{
  // 220 units, from 76730 to 76950 where 2172 begins. Only 2184 is longer in this range.
  return CachedStrings[2171] ?? DecodeAndCache(2171, 76730, 220);
}

public static string CachedString2172()
{
  return CachedStrings[2172] ?? DecodeAndCache(2172, 76950, 18);
}

public static string CachedString2173()
{
  return CachedStrings[2173] ?? DecodeAndCache(2173, 76968, 21);
}

public static string CachedString2174()
{
  return CachedStrings[2174] ?? DecodeAndCache(2174, 76989, 17);
}

public static string CachedString2175()
{
  return CachedStrings[2175] ?? DecodeAndCache(2175, 77006, 21);
}

public static string CachedString2176()
{
  return CachedStrings[2176] ?? DecodeAndCache(2176, 77027, 16);
}

public static string CachedString2177()
{
  return CachedStrings[2177] ?? DecodeAndCache(2177, 77043, 21);
}

public static string CachedString2178()
{
  return CachedStrings[2178] ?? DecodeAndCache(2178, 77064, 14);
}

public static string CachedString2179()
{
  return CachedStrings[2179] ?? DecodeAndCache(2179, 77078, 14);
}

public static string CachedString2180()
{
  return CachedStrings[2180] ?? DecodeAndCache(2180, 77092, 13);
}

public static string CachedString2181()
{
  // 77105 + 2 = 77107, the start of 2182.
  return CachedStrings[2181] ?? DecodeAndCache(2181, 77105, 2);
}

public static string CachedString2182()
{
  return CachedStrings[2182] ?? DecodeAndCache(2182, 77107, 21);
}

public static string CachedString2183()
{
  return CachedStrings[2183] ?? DecodeAndCache(2183, 77128, 35);
}

public static string CachedString2184()
{
  // At 424 units this is the longest entry in this range, spanning 77163 to 77587. 2185 starts at
  // 77587.
  return CachedStrings[2184] ?? DecodeAndCache(2184, 77163, 424);
}

public static string CachedString2185()
{
  return CachedStrings[2185] ?? DecodeAndCache(2185, 77587, 26);
}

public static string CachedString2186()
{
  return CachedStrings[2186] ?? DecodeAndCache(2186, 77613, 10);
}

public static string CachedString2187()
{
  return CachedStrings[2187] ?? DecodeAndCache(2187, 77623, 8);
}

public static string CachedString2188()
{
  return CachedStrings[2188] ?? DecodeAndCache(2188, 77631, 11);
}

public static string CachedString2189()
{
  return CachedStrings[2189] ?? DecodeAndCache(2189, 77642, 26);
}

public static string CachedString2190()
{
  return CachedStrings[2190] ?? DecodeAndCache(2190, 77668, 13);
}

public static string CachedString2191()
{
  return CachedStrings[2191] ?? DecodeAndCache(2191, 77681, 12);
}

public static string CachedString2192()
{
  return CachedStrings[2192] ?? DecodeAndCache(2192, 77693, 11);
}

public static string CachedString2193()
{
  return CachedStrings[2193] ?? DecodeAndCache(2193, 77704, 19);
}

public static string CachedString2194()
{
  return CachedStrings[2194] ?? DecodeAndCache(2194, 77723, 19);
}

public static string CachedString2195()
{
  return CachedStrings[2195] ?? DecodeAndCache(2195, 77742, 16);
}

public static string CachedString2196()
{
  return CachedStrings[2196] ?? DecodeAndCache(2196, 77758, 21);
}

public static string CachedString2197()
{
  return CachedStrings[2197] ?? DecodeAndCache(2197, 77779, 15);
}

public static string CachedString2198()
{
  // 77794 + 87 = 77881, the start of 2199. 2272 has the same length.
  return CachedStrings[2198] ?? DecodeAndCache(2198, 77794, 87);
}

public static string CachedString2199()
{
  return CachedStrings[2199] ?? DecodeAndCache(2199, 77881, 43);
}

public static string CachedString2200()
{
  // 77924 + 10 = 77934 for 2201.
  return CachedStrings[2200] ?? DecodeAndCache(2200, 77924, 10);
}

public static string CachedString2201()
{
  return CachedStrings[2201] ?? DecodeAndCache(2201, 77934, 31);
}

public static string CachedString2202()
{
  // 48 units end at 78013, which is where 2203 starts.
  return CachedStrings[2202] ?? DecodeAndCache(2202, 77965, 48);
}

public static string CachedString2203()
{
  return CachedStrings[2203] ?? DecodeAndCache(2203, 78013, 12);
}

public static string CachedString2204()
{
  return CachedStrings[2204] ?? DecodeAndCache(2204, 78025, 12);
}

public static string CachedString2205()
{
  return CachedStrings[2205] ?? DecodeAndCache(2205, 78037, 23);
}

public static string CachedString2206()
{
  return CachedStrings[2206] ?? DecodeAndCache(2206, 78060, 16);
}

public static string CachedString2207()
{
  return CachedStrings[2207] ?? DecodeAndCache(2207, 78076, 24);
}

public static string CachedString2208()
{
  return CachedStrings[2208] ?? DecodeAndCache(2208, 78100, 13);
}

public static string CachedString2209()
{
  return CachedStrings[2209] ?? DecodeAndCache(2209, 78113, 12);
}

public static string CachedString2210()
{
  return CachedStrings[2210] ?? DecodeAndCache(2210, 78125, 10);
}

public static string CachedString2211()
{
  return CachedStrings[2211] ?? DecodeAndCache(2211, 78135, 13);
}

public static string CachedString2212()
{
  return CachedStrings[2212] ?? DecodeAndCache(2212, 78148, 21);
}

public static string CachedString2213()
{
  return CachedStrings[2213] ?? DecodeAndCache(2213, 78169, 17);
}

public static string CachedString2214()
{
  // 4 units from 78186 reach 78190, and 2215 then adds 3 to reach 78193.
  return CachedStrings[2214] ?? DecodeAndCache(2214, 78186, 4);
}

public static string CachedString2215()
{
  return CachedStrings[2215] ?? DecodeAndCache(2215, 78190, 3);
}

public static string CachedString2216()
{
  return CachedStrings[2216] ?? DecodeAndCache(2216, 78193, 8);
}

public static string CachedString2217()
{
  return CachedStrings[2217] ?? DecodeAndCache(2217, 78201, 6);
}

public static string CachedString2218()
{
  return CachedStrings[2218] ?? DecodeAndCache(2218, 78207, 6);
}

public static string CachedString2219()
{
  return CachedStrings[2219] ?? DecodeAndCache(2219, 78213, 12);
}

public static string CachedString2220()
{
  return CachedStrings[2220] ?? DecodeAndCache(2220, 78225, 9);
}

public static string CachedString2221()
{
  return CachedStrings[2221] ?? DecodeAndCache(2221, 78234, 16);
}

public static string CachedString2222()
{
  return CachedStrings[2222] ?? DecodeAndCache(2222, 78250, 11);
}

public static string CachedString2223()
{
  return CachedStrings[2223] ?? DecodeAndCache(2223, 78261, 13);
}

public static string CachedString2224()
{
  return CachedStrings[2224] ?? DecodeAndCache(2224, 78274, 20);
}

public static string CachedString2225()
{
  return CachedStrings[2225] ?? DecodeAndCache(2225, 78294, 21);
}

public static string CachedString2226()
{
  return CachedStrings[2226] ?? DecodeAndCache(2226, 78315, 17);
}

public static string CachedString2227()
{
  return CachedStrings[2227] ?? DecodeAndCache(2227, 78332, 17);
}

public static string CachedString2228()
{
  return CachedStrings[2228] ?? DecodeAndCache(2228, 78349, 14);
}

public static string CachedString2229()
{
  return CachedStrings[2229] ?? DecodeAndCache(2229, 78363, 18);
}

public static string CachedString2230()
{
  return CachedStrings[2230] ?? DecodeAndCache(2230, 78381, 18);
}

public static string CachedString2231()
{
  return CachedStrings[2231] ?? DecodeAndCache(2231, 78399, 22);
}

public static string CachedString2232()
{
  // 78421 + 2 = 78423, the start of 2233.
  return CachedStrings[2232] ?? DecodeAndCache(2232, 78421, 2);
}

public static string CachedString2233()
{
  return CachedStrings[2233] ?? DecodeAndCache(2233, 78423, 25);
}

public static string CachedString2234()
{
  return CachedStrings[2234] ?? DecodeAndCache(2234, 78448, 15);
}

public static string CachedString2235()
{
  return CachedStrings[2235] ?? DecodeAndCache(2235, 78463, 26);
}

public static string CachedString2236()
{
  return CachedStrings[2236] ?? DecodeAndCache(2236, 78489, 25);
}

public static string CachedString2237()
{
  return CachedStrings[2237] ?? DecodeAndCache(2237, 78514, 10);
}

public static string CachedString2238()
{
  return CachedStrings[2238] ?? DecodeAndCache(2238, 78524, 28);
}

public static string CachedString2239()
{
  return CachedStrings[2239] ?? DecodeAndCache(2239, 78552, 25);
}

public static string CachedString2240()
{
  return CachedStrings[2240] ?? DecodeAndCache(2240, 78577, 24);
}

public static string CachedString2241()
{
  // 78601 + 9 = 78610, the start of 2242. Each getter reads only its own slot, so filling one
  // entry does not change what the others return.
  return CachedStrings[2241] ?? DecodeAndCache(2241, 78601, 9);
}

public static string CachedString2242()
{
  return CachedStrings[2242] ?? DecodeAndCache(2242, 78610, 20);
}

public static string CachedString2243()
{
  return CachedStrings[2243] ?? DecodeAndCache(2243, 78630, 12);
}

public static string CachedString2244()
{
  return CachedStrings[2244] ?? DecodeAndCache(2244, 78642, 14);
}

public static string CachedString2245()
{
  return CachedStrings[2245] ?? DecodeAndCache(2245, 78656, 21);
}

public static string CachedString2246()
{
  return CachedStrings[2246] ?? DecodeAndCache(2246, 78677, 22);
}

public static string CachedString2247()
{
  return CachedStrings[2247] ?? DecodeAndCache(2247, 78699, 24);
}

public static string CachedString2248()
{
  return CachedStrings[2248] ?? DecodeAndCache(2248, 78723, 22);
}

public static string CachedString2249()
{
  return CachedStrings[2249] ?? DecodeAndCache(2249, 78745, 15);
}

public static string CachedString2250()
{
  // 78760 + 29 = 78789 for 2251.
  return CachedStrings[2250] ?? DecodeAndCache(2250, 78760, 29);
}

public static string CachedString2251()
{
  return CachedStrings[2251] ?? DecodeAndCache(2251, 78789, 19);
}

public static string CachedString2252()
{
  return CachedStrings[2252] ?? DecodeAndCache(2252, 78808, 22);
}

public static string CachedString2253()
{
  return CachedStrings[2253] ?? DecodeAndCache(2253, 78830, 24);
}

public static string CachedString2254()
{
  return CachedStrings[2254] ?? DecodeAndCache(2254, 78854, 27);
}

public static string CachedString2255()
{
  return CachedStrings[2255] ?? DecodeAndCache(2255, 78881, 20);
}

public static string CachedString2256()
{
  return CachedStrings[2256] ?? DecodeAndCache(2256, 78901, 24);
}

public static string CachedString2257()
{
  return CachedStrings[2257] ?? DecodeAndCache(2257, 78925, 18);
}

public static string CachedString2258()
{
  // 78943 + 26 = 78969, the start of 2259.
  return CachedStrings[2258] ?? DecodeAndCache(2258, 78943, 26);
}

public static string CachedString2259()
{
  return CachedStrings[2259] ?? DecodeAndCache(2259, 78969, 23);
}

public static string CachedString2260()
{
  return CachedStrings[2260] ?? DecodeAndCache(2260, 78992, 19);
}

public static string CachedString2261()
{
  return CachedStrings[2261] ?? DecodeAndCache(2261, 79011, 22);
}

public static string CachedString2262()
{
  return CachedStrings[2262] ?? DecodeAndCache(2262, 79033, 12);
}

public static string CachedString2263()
{
  return CachedStrings[2263] ?? DecodeAndCache(2263, 79045, 11);
}

public static string CachedString2264()
{
  return CachedStrings[2264] ?? DecodeAndCache(2264, 79056, 10);
}

public static string CachedString2265()
{
  // Two entries of 8 units in a row: 79066 to 79074, then 79074 to 79082.
  return CachedStrings[2265] ?? DecodeAndCache(2265, 79066, 8);
}

public static string CachedString2266()
{
  return CachedStrings[2266] ?? DecodeAndCache(2266, 79074, 8);
}

public static string CachedString2267()
{
  return CachedStrings[2267] ?? DecodeAndCache(2267, 79082, 24);
}

public static string CachedString2268()
{
  return CachedStrings[2268] ?? DecodeAndCache(2268, 79106, 9);
}

public static string CachedString2269()
{
  return CachedStrings[2269] ?? DecodeAndCache(2269, 79115, 19);
}

public static string CachedString2270()
{
  return CachedStrings[2270] ?? DecodeAndCache(2270, 79134, 11);
}

public static string CachedString2271()
{
  return CachedStrings[2271] ?? DecodeAndCache(2271, 79145, 33);
}

public static string CachedString2272()
{
  // 87 units run from 79178 to 79265, the start of 2273.
  return CachedStrings[2272] ?? DecodeAndCache(2272, 79178, 87);
}

public static string CachedString2273()
{
  return CachedStrings[2273] ?? DecodeAndCache(2273, 79265, 8);
}

public static string CachedString2274()
{
  return CachedStrings[2274] ?? DecodeAndCache(2274, 79273, 16);
}

public static string CachedString2275()
{
  return CachedStrings[2275] ?? DecodeAndCache(2275, 79289, 17);
}

public static string CachedString2276()
{
  return CachedStrings[2276] ?? DecodeAndCache(2276, 79306, 17);
}

public static string CachedString2277()
{
  // Lengths 2, 3 and 4 follow each other here, chaining 79323 to 79325, 79328 and then 79332.
  return CachedStrings[2277] ?? DecodeAndCache(2277, 79323, 2);
}

public static string CachedString2278()
{
  return CachedStrings[2278] ?? DecodeAndCache(2278, 79325, 3);
}

public static string CachedString2279()
{
  return CachedStrings[2279] ?? DecodeAndCache(2279, 79328, 4);
}

public static string CachedString2280()
{
  // 79332 + 49 = 79381, the start of 2281.
  return CachedStrings[2280] ?? DecodeAndCache(2280, 79332, 49);
}

public static string CachedString2281()
{
  return CachedStrings[2281] ?? DecodeAndCache(2281, 79381, 17);
}

public static string CachedString2282()
{
  // A run of short entries with lengths 5, 4, 2 and 4 goes from 79398 through 79403, 79407 and
  // 79409 to 79413.
  return CachedStrings[2282] ?? DecodeAndCache(2282, 79398, 5);
}

public static string CachedString2283()
{
  return CachedStrings[2283] ?? DecodeAndCache(2283, 79403, 4);
}

public static string CachedString2284()
{
  return CachedStrings[2284] ?? DecodeAndCache(2284, 79407, 2);
}

public static string CachedString2285()
{
  return CachedStrings[2285] ?? DecodeAndCache(2285, 79409, 4);
}

public static string CachedString2286()
{
  return CachedStrings[2286] ?? DecodeAndCache(2286, 79413, 30);
}

public static string CachedString2287()
{
  // 78 units run from 79443 to 79521.
  return CachedStrings[2287] ?? DecodeAndCache(2287, 79443, 78);
}

public static string CachedString2288()
{
  return CachedStrings[2288] ?? DecodeAndCache(2288, 79521, 30);
}

public static string CachedString2289()
{
  // 109 units run from 79551 to 79660, the start of 2290.
  return CachedStrings[2289] ?? DecodeAndCache(2289, 79551, 109);
}

public static string CachedString2290()
{
  return CachedStrings[2290] ?? DecodeAndCache(2290, 79660, 29);
}

public static string CachedString2291()
{
  // 103 units run from 79689 to 79792.
  return CachedStrings[2291] ?? DecodeAndCache(2291, 79689, 103);
}

public static string CachedString2292()
{
  return CachedStrings[2292] ?? DecodeAndCache(2292, 79792, 32);
}

public static string CachedString2293()
{
  return CachedStrings[2293] ?? DecodeAndCache(2293, 79824, 60);
}

public static string CachedString2294()
{
  // 143 units run from 79884 to 80027, the start of 2295.
  return CachedStrings[2294] ?? DecodeAndCache(2294, 79884, 143);
}

public static string CachedString2295()
{
  return CachedStrings[2295] ?? DecodeAndCache(2295, 80027, 35);
}

public static string CachedString2296()
{
  // Two entries of 70 units: 80062 to 80132, then 80132 to 80202.
  return CachedStrings[2296] ?? DecodeAndCache(2296, 80062, 70);
}

public static string CachedString2297()
{
  return CachedStrings[2297] ?? DecodeAndCache(2297, 80132, 70);
}

public static string CachedString2298()
{
  return CachedStrings[2298] ?? DecodeAndCache(2298, 80202, 65);
}

public static string CachedString2299()
{
  return CachedStrings[2299] ?? DecodeAndCache(2299, 80267, 20);
}

public static string CachedString2300()
{
  return CachedStrings[2300] ?? DecodeAndCache(2300, 80287, 22);
}

public static string CachedString2301()
{
  // 156 units run from 80309 to 80465, the start of 2302.
  return CachedStrings[2301] ?? DecodeAndCache(2301, 80309, 156);
}

public static string CachedString2302()
{
  return CachedStrings[2302] ?? DecodeAndCache(2302, 80465, 36);
}

public static string CachedString2303()
{
  return CachedStrings[2303] ?? DecodeAndCache(2303, 80501, 15);
}

public static string CachedString2304()
{
  // Three entries of 7 units each start at 80516, 80523 and 80530, and 2307 follows at 80537.
  return CachedStrings[2304] ?? DecodeAndCache(2304, 80516, 7);
}

public static string CachedString2305()
{
  return CachedStrings[2305] ?? DecodeAndCache(2305, 80523, 7);
}

public static string CachedString2306()
{
  return CachedStrings[2306] ?? DecodeAndCache(2306, 80530, 7);
}

public static string CachedString2307()
{
  // Four entries of 5 units each start at 80537, 80542, 80547 and 80552. The run ends at 80557,
  // the start of 2311.
  return CachedStrings[2307] ?? DecodeAndCache(2307, 80537, 5);
}

public static string CachedString2308()
{
  return CachedStrings[2308] ?? DecodeAndCache(2308, 80542, 5);
}

public static string CachedString2309()
{
  return CachedStrings[2309] ?? DecodeAndCache(2309, 80547, 5);
}

public static string CachedString2310()
{
  return CachedStrings[2310] ?? DecodeAndCache(2310, 80552, 5);
}

public static string CachedString2311()
{
  return CachedStrings[2311] ?? DecodeAndCache(2311, 80557, 27);
}

public static string CachedString2312()
{
  // 204 units run from 80584 to 80788, the start of 2313.
  return CachedStrings[2312] ?? DecodeAndCache(2312, 80584, 204);
}

public static string CachedString2313()
{
  return CachedStrings[2313] ?? DecodeAndCache(2313, 80788, 6);
}

public static string CachedString2314()
{
  return CachedStrings[2314] ?? DecodeAndCache(2314, 80794, 6);
}

public static string CachedString2315()
{
  return CachedStrings[2315] ?? DecodeAndCache(2315, 80800, 14);
}

public static string CachedString2316()
{
  // Two 2-unit entries: 80814 to 80816, then 80816 to 80818.
  return CachedStrings[2316] ?? DecodeAndCache(2316, 80814, 2);
}

public static string CachedString2317()
{
  return CachedStrings[2317] ?? DecodeAndCache(2317, 80816, 2);
}

public static string CachedString2318()
{
  return CachedStrings[2318] ?? DecodeAndCache(2318, 80818, 17);
}

public static string CachedString2319()
{
  return CachedStrings[2319] ?? DecodeAndCache(2319, 80835, 17);
}

public static string CachedString2320()
{
  return CachedStrings[2320] ?? DecodeAndCache(2320, 80852, 14);
}

public static string CachedString2321()
{
  // Lengths alternate 10, 9, 10, 9 across 2321 to 2324: 80866, 80876, 80885, 80895, ending at
  // 80904.
  return CachedStrings[2321] ?? DecodeAndCache(2321, 80866, 10);
}

public static string CachedString2322()
{
  return CachedStrings[2322] ?? DecodeAndCache(2322, 80876, 9);
}

public static string CachedString2323()
{
  return CachedStrings[2323] ?? DecodeAndCache(2323, 80885, 10);
}

public static string CachedString2324()
{
  return CachedStrings[2324] ?? DecodeAndCache(2324, 80895, 9);
}

public static string CachedString2325()
{
  return CachedStrings[2325] ?? DecodeAndCache(2325, 80904, 6);
}

public static string CachedString2326()
{
  return CachedStrings[2326] ?? DecodeAndCache(2326, 80910, 12);
}

public static string CachedString2327()
{
  return CachedStrings[2327] ?? DecodeAndCache(2327, 80922, 11);
}

public static string CachedString2328()
{
  return CachedStrings[2328] ?? DecodeAndCache(2328, 80933, 12);
}

public static string CachedString2329()
{
  return CachedStrings[2329] ?? DecodeAndCache(2329, 80945, 12);
}

public static string CachedString2330()
{
  return CachedStrings[2330] ?? DecodeAndCache(2330, 80957, 26);
}

public static string CachedString2331()
{
  return CachedStrings[2331] ?? DecodeAndCache(2331, 80983, 5);
}

public static string CachedString2332()
{
  return CachedStrings[2332] ?? DecodeAndCache(2332, 80988, 25);
}

public static string CachedString2333()
{
  return CachedStrings[2333] ?? DecodeAndCache(2333, 81013, 25);
}

public static string CachedString2334()
{
  return CachedStrings[2334] ?? DecodeAndCache(2334, 81038, 8);
}

public static string CachedString2335()
{
  return CachedStrings[2335] ?? DecodeAndCache(2335, 81046, 27);
}

public static string CachedString2336()
{
  // 81073 + 32 = 81105, the start of 2337.
  return CachedStrings[2336] ?? DecodeAndCache(2336, 81073, 32);
}

public static string CachedString2337()
{
  return CachedStrings[2337] ?? DecodeAndCache(2337, 81105, 12);
}

public static string CachedString2338()
{
  return CachedStrings[2338] ?? DecodeAndCache(2338, 81117, 9);
}

public static string CachedString2339()
{
  return CachedStrings[2339] ?? DecodeAndCache(2339, 81126, 13);
}

public static string CachedString2340()
{
  return CachedStrings[2340] ?? DecodeAndCache(2340, 81139, 29);
}

public static string CachedString2341()
{
  return CachedStrings[2341] ?? DecodeAndCache(2341, 81168, 19);
}

public static string CachedString2342()
{
  return CachedStrings[2342] ?? DecodeAndCache(2342, 81187, 13);
}

public static string CachedString2343()
{
  return CachedStrings[2343] ?? DecodeAndCache(2343, 81200, 14);
}

public static string CachedString2344()
{
  return CachedStrings[2344] ?? DecodeAndCache(2344, 81214, 6);
}

public static string CachedString2345()
{
  // 81220 + 22 = 81242 for 2346.
  return CachedStrings[2345] ?? DecodeAndCache(2345, 81220, 22);
}

public static string CachedString2346()
{
  return CachedStrings[2346] ?? DecodeAndCache(2346, 81242, 9);
}

public static string CachedString2347()
{
  return CachedStrings[2347] ?? DecodeAndCache(2347, 81251, 10);
}

public static string CachedString2348()
{
  return CachedStrings[2348] ?? DecodeAndCache(2348, 81261, 11);
}

public static string CachedString2349()
{
  return CachedStrings[2349] ?? DecodeAndCache(2349, 81272, 5);
}

public static string CachedString2350()
{
  return CachedStrings[2350] ?? DecodeAndCache(2350, 81277, 12);
}

public static string CachedString2351()
{
  return CachedStrings[2351] ?? DecodeAndCache(2351, 81289, 12);
}

public static string CachedString2352()
{
  return CachedStrings[2352] ?? DecodeAndCache(2352, 81301, 9);
}

public static string CachedString2353()
{
  return CachedStrings[2353] ?? DecodeAndCache(2353, 81310, 10);
}

public static string CachedString2354()
{
  return CachedStrings[2354] ?? DecodeAndCache(2354, 81320, 14);
}

public static string CachedString2355()
{
  return CachedStrings[2355] ?? DecodeAndCache(2355, 81334, 7);
}

public static string CachedString2356()
{
  return CachedStrings[2356] ?? DecodeAndCache(2356, 81341, 9);
}

public static string CachedString2357()
{
  return CachedStrings[2357] ?? DecodeAndCache(2357, 81350, 22);
}

public static string CachedString2358()
{
  return CachedStrings[2358] ?? DecodeAndCache(2358, 81372, 18);
}

public static string CachedString2359()
{
  return CachedStrings[2359] ?? DecodeAndCache(2359, 81390, 5);
}

public static string CachedString2360()
{
  return CachedStrings[2360] ?? DecodeAndCache(2360, 81395, 30);
}

public static string CachedString2361()
{
  // Lengths 3, 30 and 3 follow each other: 81425 to 81428, then 81458, then 81461.
  return CachedStrings[2361] ?? DecodeAndCache(2361, 81425, 3);
}

public static string CachedString2362()
{
  return CachedStrings[2362] ?? DecodeAndCache(2362, 81428, 30);
}

public static string CachedString2363()
{
  return CachedStrings[2363] ?? DecodeAndCache(2363, 81458, 3);
}

public static string CachedString2364()
{
  return CachedStrings[2364] ?? DecodeAndCache(2364, 81461, 18);
}

public static string CachedString2365()
{
  return CachedStrings[2365] ?? DecodeAndCache(2365, 81479, 27);
}

public static string CachedString2366()
{
  return CachedStrings[2366] ?? DecodeAndCache(2366, 81506, 26);
}

public static string CachedString2367()
{
  return CachedStrings[2367] ?? DecodeAndCache(2367, 81532, 26);
}

public static string CachedString2368()
{
  return CachedStrings[2368] ?? DecodeAndCache(2368, 81558, 23);
}

public static string CachedString2369()
{
  return CachedStrings[2369] ?? DecodeAndCache(2369, 81581, 22);
}

public static string CachedString2370()
{
  // 60 units reach 81663, and 2371 adds 56 to reach 81719.
  return CachedStrings[2370] ?? DecodeAndCache(2370, 81603, 60);
}

public static string CachedString2371()
{
  return CachedStrings[2371] ?? DecodeAndCache(2371, 81663, 56);
}

public static string CachedString2372()
{
  return CachedStrings[2372] ?? DecodeAndCache(2372, 81719, 22);
}

public static string CachedString2373()
{
  return CachedStrings[2373] ?? DecodeAndCache(2373, 81741, 23);
}

public static string CachedString2374()
{
  return CachedStrings[2374] ?? DecodeAndCache(2374, 81764, 19);
}

public static string CachedString2375()
{
  return CachedStrings[2375] ?? DecodeAndCache(2375, 81783, 30);
}

public static string CachedString2376()
{
  // 81813 + 38 = 81851, the start of 2377.
  return CachedStrings[2376] ?? DecodeAndCache(2376, 81813, 38);
}

public static string CachedString2377()
{
  return CachedStrings[2377] ?? DecodeAndCache(2377, 81851, 26);
}

public static string CachedString2378()
{
  return CachedStrings[2378] ?? DecodeAndCache(2378, 81877, 19);
}

public static string CachedString2379()
{
  return CachedStrings[2379] ?? DecodeAndCache(2379, 81896, 30);
}

public static string CachedString2380()
{
  return CachedStrings[2380] ?? DecodeAndCache(2380, 81926, 21);
}

public static string CachedString2381()
{
  return CachedStrings[2381] ?? DecodeAndCache(2381, 81947, 30);
}

public static string CachedString2382()
{
  return CachedStrings[2382] ?? DecodeAndCache(2382, 81977, 20);
}

public static string CachedString2383()
{
  return CachedStrings[2383] ?? DecodeAndCache(2383, 81997, 22);
}

public static string CachedString2384()
{
  return CachedStrings[2384] ?? DecodeAndCache(2384, 82019, 8);
}

public static string CachedString2385()
{
  // 82027 + 2 = 82029, and 2386 then adds 5 to reach 82034.
  return CachedStrings[2385] ?? DecodeAndCache(2385, 82027, 2);
}

public static string CachedString2386()
{
  return CachedStrings[2386] ?? DecodeAndCache(2386, 82029, 5);
}

public static string CachedString2387()
{
  return CachedStrings[2387] ?? DecodeAndCache(2387, 82034, 22);
}

public static string CachedString2388()
{
  return CachedStrings[2388] ?? DecodeAndCache(2388, 82056, 4);
}

public static string CachedString2389()
{
  // Three 2-unit entries start at 82060, 82062 and 82064, ending at 82066.
  return CachedStrings[2389] ?? DecodeAndCache(2389, 82060, 2);
}

public static string CachedString2390()
{
  return CachedStrings[2390] ?? DecodeAndCache(2390, 82062, 2);
}

public static string CachedString2391()
{
  return CachedStrings[2391] ?? DecodeAndCache(2391, 82064, 2);
}

public static string CachedString2392()
{
  // Three 3-unit entries start at 82066, 82069 and 82072, ending at 82075.
  return CachedStrings[2392] ?? DecodeAndCache(2392, 82066, 3);
}

public static string CachedString2393()
{
  return CachedStrings[2393] ?? DecodeAndCache(2393, 82069, 3);
}

public static string CachedString2394()
{
  return CachedStrings[2394] ?? DecodeAndCache(2394, 82072, 3);
}

public static string CachedString2395()
{
  // Two more 2-unit entries: 82075 to 82077, then 82077 to 82079.
  return CachedStrings[2395] ?? DecodeAndCache(2395, 82075, 2);
}

public static string CachedString2396()
{
  return CachedStrings[2396] ?? DecodeAndCache(2396, 82077, 2);
}

public static string CachedString2397()
{
  return CachedStrings[2397] ?? DecodeAndCache(2397, 82079, 8);
}

public static string CachedString2398()
{
  // 82087 + 33 = 82120, the start of 2399.
  return CachedStrings[2398] ?? DecodeAndCache(2398, 82087, 33);
}

public static string CachedString2399()
{
  return CachedStrings[2399] ?? DecodeAndCache(2399, 82120, 25);
}

public static string CachedString2400()
{
  return CachedStrings[2400] ?? DecodeAndCache(2400, 82145, 10);
}

public static string CachedString2401()
{
  return CachedStrings[2401] ?? DecodeAndCache(2401, 82155, 15);
}

public static string CachedString2402()
{
  // 82170 + 35 = 82205, the start of 2403.
  return CachedStrings[2402] ?? DecodeAndCache(2402, 82170, 35);
}

public static string CachedString2403()
{
  // The last entry here ends at 82205 + 53 = 82258. From 74124 that gives 8134 units over 336
  // entries, about 24 units each on average.
  return CachedStrings[2403] ?? DecodeAndCache(2403, 82205, 53);
}
#endregion

#endregion
}
}
