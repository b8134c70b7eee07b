/*
 * Gives each text number from 1732 through 2067 its own static accessor, and every accessor
 * follows the same two steps. It reads slot n of CachedStrings and returns that value when it is
 * not null. Only on null does it call DecodeAndCache with n, a start offset and a length, and
 * return whatever that call yields. The offsets and lengths form one unbroken run from 60873 to
 * 74124, with each entry beginning exactly where the one before it ends. CachedStrings is the
 * state all accessors share, and the number in each name, its index into CachedStrings and the
 * first argument to DecodeAndCache must be the same value.
 */
namespace App.Localization;

internal partial class StringTable
{
  /// <summary>
  /// First entry of the run: it starts at offset 60873 and spans 14 positions, so it ends just
  /// before 60887, where the next entry begins. The ?? operator tests only for null, so any
  /// non-null value already in slot 1732 is returned and DecodeAndCache is not called.
  /// </summary>
  public static string GetString1732() => CachedStrings[1732] ?? DecodeAndCache(1732, 60873, 14);
  /// <summary>
  /// Its offset comes from the entry above: 60873 + 14 = 60887. Every entry keeps this rule: its
  /// offset equals the previous offset plus the previous length. So no two spans overlap and none
  /// leaves a gap. Lengthening or shortening one entry means shifting every later offset by the
  /// same amount.
  /// </summary>
  public static string GetString1733() => CachedStrings[1733] ?? DecodeAndCache(1733, 60887, 6);
  public static string GetString1734() => CachedStrings[1734] ?? DecodeAndCache(1734, 60893, 2);
  /// <summary>
  /// Length 1 is the smallest span in the table, and it still follows the chain: 60893 + 2 = 60895
  /// after the two-position entry above, and the next entry starts at 60895 + 1 = 60896.
  /// </summary>
  public static string GetString1735() => CachedStrings[1735] ?? DecodeAndCache(1735, 60895, 1);
  /// <summary>
  /// Each line passes its number three times: in the method name, as the CachedStrings index and as
  /// the first argument of DecodeAndCache. When a line is copied to add an entry, all three must
  /// change together. Otherwise the slot that is checked is not the number handed to
  /// DecodeAndCache.
  /// </summary>
  public static string GetString1736() => CachedStrings[1736] ?? DecodeAndCache(1736, 60896, 14);
  public static string GetString1737() => CachedStrings[1737] ?? DecodeAndCache(1737, 60910, 14);
  /// <summary>
  /// The accessors are public static members of an internal class, so the language limits them to
  /// code in the same assembly. Callers need no instance, and every call reaches the shared
  /// CachedStrings directly.
  /// </summary>
  public static string GetString1738() => CachedStrings[1738] ?? DecodeAndCache(1738, 60924, 18);
  /// <summary>
  /// A 29-position span from 60942, so the next offset is 60942 + 29 = 60971, the same chain rule
  /// traced again.
  /// </summary>
  public static string GetString1739() => CachedStrings[1739] ?? DecodeAndCache(1739, 60942, 29);
  public static string GetString1740() => CachedStrings[1740] ?? DecodeAndCache(1740, 60971, 13);
  public static string GetString1741() => CachedStrings[1741] ?? DecodeAndCache(1741, 60984, 13);
  public static string GetString1742() => CachedStrings[1742] ?? DecodeAndCache(1742, 60997, 20);
  /// <summary>
  /// The offset and length are compile-time constants, so the result depends only on slot 1743 and
  /// on what DecodeAndCache yields for 61017 and 19. No caller input reaches this lookup. The next
  /// entry starts at 61017 + 19 = 61036.
  /// </summary>
  public static string GetString1743() => CachedStrings[1743] ?? DecodeAndCache(1743, 61017, 19);
  public static string GetString1744() => CachedStrings[1744] ?? DecodeAndCache(1744, 61036, 14);
  public static string GetString1745() => CachedStrings[1745] ?? DecodeAndCache(1745, 61050, 17);
  public static string GetString1746() => CachedStrings[1746] ?? DecodeAndCache(1746, 61067, 14);
  public static string GetString1747() => CachedStrings[1747] ?? DecodeAndCache(1747, 61081, 12);
  public static string GetString1748() => CachedStrings[1748] ?? DecodeAndCache(1748, 61093, 14);
  public static string GetString1749() => CachedStrings[1749] ?? DecodeAndCache(1749, 61107, 10);
  /// <summary>
  /// A repeat call skips DecodeAndCache only if slot 1750 is non-null by then. While that slot
  /// stays null, every call passes 61117 and 9 to DecodeAndCache again.
  /// </summary>
  public static string GetString1750() => CachedStrings[1750] ?? DecodeAndCache(1750, 61117, 9);
  public static string GetString1751() => CachedStrings[1751] ?? DecodeAndCache(1751, 61126, 12);
  public static string GetString1752() => CachedStrings[1752] ?? DecodeAndCache(1752, 61138, 13);
  public static string GetString1753() => CachedStrings[1753] ?? DecodeAndCache(1753, 61151, 12);
  public static string GetString1754() => CachedStrings[1754] ?? DecodeAndCache(1754, 61163, 6);
  public static string GetString1755() => CachedStrings[1755] ?? DecodeAndCache(1755, 61169, 5);
  /// <summary>
  /// Entries 1756 and 1757 have the same length, 4, but start at 61174 and 61178. Equal lengths
  /// never mean a shared span, since each number decodes its own positions: 61174 to 61177 here,
  /// and 61178 to 61181 on the next line.
  /// </summary>
  public static string GetString1756() => CachedStrings[1756] ?? DecodeAndCache(1756, 61174, 4);
  public static string GetString1757() => CachedStrings[1757] ?? DecodeAndCache(1757, 61178, 4);
  /// <summary>
  /// A longer span of 25 positions: 61182 + 25 = 61207, which is exactly where entry 1759 starts on
  /// the next line.
  /// </summary>
  public static string GetString1758() => CachedStrings[1758] ?? DecodeAndCache(1758, 61182, 25);
  public static string GetString1759() => CachedStrings[1759] ?? DecodeAndCache(1759, 61207, 23);
  public static string GetString1760() => CachedStrings[1760] ?? DecodeAndCache(1760, 61230, 13);
  public static string GetString1761() => CachedStrings[1761] ?? DecodeAndCache(1761, 61243, 26);
  public static string GetString1762() => CachedStrings[1762] ?? DecodeAndCache(1762, 61269, 15);
  public static string GetString1763() => CachedStrings[1763] ?? DecodeAndCache(1763, 61284, 13);
  public static string GetString1764() => CachedStrings[1764] ?? DecodeAndCache(1764, 61297, 24);
  public static string GetString1765() => CachedStrings[1765] ?? DecodeAndCache(1765, 61321, 20);
  public static string GetString1766() => CachedStrings[1766] ?? DecodeAndCache(1766, 61341, 9);
  /// <summary>
  /// Entries with the same length, such as 24 here and in 1764, are unrelated. The offset, 61350,
  /// alone decides where the span lies, and 61350 + 24 = 61374 gives the start of 1768.
  /// </summary>
  public static string GetString1767() => CachedStrings[1767] ?? DecodeAndCache(1767, 61350, 24);
  public static string GetString1768() => CachedStrings[1768] ?? DecodeAndCache(1768, 61374, 28);
  public static string GetString1769() => CachedStrings[1769] ?? DecodeAndCache(1769, 61402, 12);
  /// <summary>
  /// 11 positions from 61414. Its neighbour above spans 12 from 61402, and 61402 + 12 = 61414, so
  /// adjacent lines can be checked against each other by a single addition.
  /// </summary>
  public static string GetString1770() => CachedStrings[1770] ?? DecodeAndCache(1770, 61414, 11);
  public static string GetString1771() => CachedStrings[1771] ?? DecodeAndCache(1771, 61425, 14);
  public static string GetString1772() => CachedStrings[1772] ?? DecodeAndCache(1772, 61439, 16);
  public static string GetString1773() => CachedStrings[1773] ?? DecodeAndCache(1773, 61455, 21);
  public static string GetString1774() => CachedStrings[1774] ?? DecodeAndCache(1774, 61476, 5);
  public static string GetString1775() => CachedStrings[1775] ?? DecodeAndCache(1775, 61481, 23);
  /// <summary>
  /// Three positions from 61504. The entry below starts at 61504 + 3 = 61507, and the one after it
  /// at 61507 + 4 = 61511, so short entries keep the same rule as long ones.
  /// </summary>
  public static string GetString1776() => CachedStrings[1776] ?? DecodeAndCache(1776, 61504, 3);
  public static string GetString1777() => CachedStrings[1777] ?? DecodeAndCache(1777, 61507, 4);
  public static string GetString1778() => CachedStrings[1778] ?? DecodeAndCache(1778, 61511, 12);
  public static string GetString1779() => CachedStrings[1779] ?? DecodeAndCache(1779, 61523, 18);
  public static string GetString1780() => CachedStrings[1780] ?? DecodeAndCache(1780, 61541, 17);
  public static string GetString1781() => CachedStrings[1781] ?? DecodeAndCache(1781, 61558, 19);
  public static string GetString1782() => CachedStrings[1782] ?? DecodeAndCache(1782, 61577, 10);
  public static string GetString1783() => CachedStrings[1783] ?? DecodeAndCache(1783, 61587, 21);
  public static string GetString1784() => CachedStrings[1784] ?? DecodeAndCache(1784, 61608, 24);
  /// <summary>
  /// At 32 positions this is the longest span so far in the run. It ends before 61632 + 32 = 61664,
  /// where 1786 starts.
  /// </summary>
  public static string GetString1785() => CachedStrings[1785] ?? DecodeAndCache(1785, 61632, 32);
  public static string GetString1786() => CachedStrings[1786] ?? DecodeAndCache(1786, 61664, 12);
  public static string GetString1787() => CachedStrings[1787] ?? DecodeAndCache(1787, 61676, 14);
  public static string GetString1788() => CachedStrings[1788] ?? DecodeAndCache(1788, 61690, 12);
  public static string GetString1789() => CachedStrings[1789] ?? DecodeAndCache(1789, 61702, 17);
  public static string GetString1790() => CachedStrings[1790] ?? DecodeAndCache(1790, 61719, 15);
  public static string GetString1791() => CachedStrings[1791] ?? DecodeAndCache(1791, 61734, 14);
  public static string GetString1792() => CachedStrings[1792] ?? DecodeAndCache(1792, 61748, 12);
  public static string GetString1793() => CachedStrings[1793] ?? DecodeAndCache(1793, 61760, 8);
  public static string GetString1794() => CachedStrings[1794] ?? DecodeAndCache(1794, 61768, 8);
  public static string GetString1795() => CachedStrings[1795] ?? DecodeAndCache(1795, 61776, 21);
  public static string GetString1796() => CachedStrings[1796] ?? DecodeAndCache(1796, 61797, 23);
  public static string GetString1797() => CachedStrings[1797] ?? DecodeAndCache(1797, 61820, 9);
  public static string GetString1798() => CachedStrings[1798] ?? DecodeAndCache(1798, 61829, 5);
  public static string GetString1799() => CachedStrings[1799] ?? DecodeAndCache(1799, 61834, 11);
  /// <summary>
  /// Numbers rise by one per line with no gaps from 1732 to 2067, and offsets rise with them, so
  /// line order matches span order. Reordering lines would not change behavior, but it would make a
  /// broken link in the chain harder to spot.
  /// </summary>
  public static string GetString1800() => CachedStrings[1800] ?? DecodeAndCache(1800, 61845, 10);
  public static string GetString1801() => CachedStrings[1801] ?? DecodeAndCache(1801, 61855, 12);
  public static string GetString1802() => CachedStrings[1802] ?? DecodeAndCache(1802, 61867, 13);
  public static string GetString1803() => CachedStrings[1803] ?? DecodeAndCache(1803, 61880, 18);
  public static string GetString1804() => CachedStrings[1804] ?? DecodeAndCache(1804, 61898, 16);
  public static string GetString1805() => CachedStrings[1805] ?? DecodeAndCache(1805, 61914, 10);
  public static string GetString1806() => CachedStrings[1806] ?? DecodeAndCache(1806, 61924, 12);
  public static string GetString1807() => CachedStrings[1807] ?? DecodeAndCache(1807, 61936, 14);
  public static string GetString1808() => CachedStrings[1808] ?? DecodeAndCache(1808, 61950, 18);
  public static string GetString1809() => CachedStrings[1809] ?? DecodeAndCache(1809, 61968, 16);
  public static string GetString1810() => CachedStrings[1810] ?? DecodeAndCache(1810, 61984, 11);
  public static string GetString1811() => CachedStrings[1811] ?? DecodeAndCache(1811, 61995, 12);
  public static string GetString1812() => CachedStrings[1812] ?? DecodeAndCache(1812, 62007, 15);
  /// <summary>
  /// 13 positions from 62022, and 62022 + 13 = 62035 starts 1814. A wrong offset anywhere would
  /// show up as a mismatch in exactly this kind of sum.
  /// </summary>
  public static string GetString1813() => CachedStrings[1813] ?? DecodeAndCache(1813, 62022, 13);
  public static string GetString1814() => CachedStrings[1814] ?? DecodeAndCache(1814, 62035, 11);
  public static string GetString1815() => CachedStrings[1815] ?? DecodeAndCache(1815, 62046, 8);
  public static string GetString1816() => CachedStrings[1816] ?? DecodeAndCache(1816, 62054, 12);
  public static string GetString1817() => CachedStrings[1817] ?? DecodeAndCache(1817, 62066, 12);
  public static string GetString1818() => CachedStrings[1818] ?? DecodeAndCache(1818, 62078, 12);
  public static string GetString1819() => CachedStrings[1819] ?? DecodeAndCache(1819, 62090, 17);
  public static string GetString1820() => CachedStrings[1820] ?? DecodeAndCache(1820, 62107, 16);
  public static string GetString1821() => CachedStrings[1821] ?? DecodeAndCache(1821, 62123, 12);
  public static string GetString1822() => CachedStrings[1822] ?? DecodeAndCache(1822, 62135, 12);
  public static string GetString1823() => CachedStrings[1823] ?? DecodeAndCache(1823, 62147, 16);
  /// <summary>
  /// Here lengths grow past the earlier short labels: 35 positions from 62163, ending before 62163
  /// + 35 = 62198. The accessor puts no limit on length; it passes the value to DecodeAndCache
  /// unchanged.
  /// </summary>
  public static string GetString1824() => CachedStrings[1824] ?? DecodeAndCache(1824, 62163, 35);
  public static string GetString1825() => CachedStrings[1825] ?? DecodeAndCache(1825, 62198, 28);
  /// <summary>
  /// 47 positions from 62226. The next offset, 62273 = 62226 + 47, confirms the chain holds across
  /// the jump in length.
  /// </summary>
  public static string GetString1826() => CachedStrings[1826] ?? DecodeAndCache(1826, 62226, 47);
  public static string GetString1827() => CachedStrings[1827] ?? DecodeAndCache(1827, 62273, 19);
  public static string GetString1828() => CachedStrings[1828] ?? DecodeAndCache(1828, 62292, 22);
  public static string GetString1829() => CachedStrings[1829] ?? DecodeAndCache(1829, 62314, 19);
  public static string GetString1830() => CachedStrings[1830] ?? DecodeAndCache(1830, 62333, 25);
  public static string GetString1831() => CachedStrings[1831] ?? DecodeAndCache(1831, 62358, 25);
  public static string GetString1832() => CachedStrings[1832] ?? DecodeAndCache(1832, 62383, 21);
  public static string GetString1833() => CachedStrings[1833] ?? DecodeAndCache(1833, 62404, 24);
  public static string GetString1834() => CachedStrings[1834] ?? DecodeAndCache(1834, 62428, 21);
  public static string GetString1835() => CachedStrings[1835] ?? DecodeAndCache(1835, 62449, 12);
  public static string GetString1836() => CachedStrings[1836] ?? DecodeAndCache(1836, 62461, 22);
  public static string GetString1837() => CachedStrings[1837] ?? DecodeAndCache(1837, 62483, 19);
  public static string GetString1838() => CachedStrings[1838] ?? DecodeAndCache(1838, 62502, 14);
  public static string GetString1839() => CachedStrings[1839] ?? DecodeAndCache(1839, 62516, 36);
  public static string GetString1840() => CachedStrings[1840] ?? DecodeAndCache(1840, 62552, 19);
  /// <summary>
  /// A two-position span from 62571; the following entry, 1842, starts at 62571 + 2 = 62573.
  /// </summary>
  public static string GetString1841() => CachedStrings[1841] ?? DecodeAndCache(1841, 62571, 2);
  public static string GetString1842() => CachedStrings[1842] ?? DecodeAndCache(1842, 62573, 22);
  /// <summary>
  /// A 76-position span from 62595, followed by a 2-position one at 62671 = 62595 + 76. Lengths
  /// swing widely between neighbours, but only the sum links them.
  /// </summary>
  public static string GetString1843() => CachedStrings[1843] ?? DecodeAndCache(1843, 62595, 76);
  public static string GetString1844() => CachedStrings[1844] ?? DecodeAndCache(1844, 62671, 2);
  public static string GetString1845() => CachedStrings[1845] ?? DecodeAndCache(1845, 62673, 3);
  public static string GetString1846() => CachedStrings[1846] ?? DecodeAndCache(1846, 62676, 4);
  public static string GetString1847() => CachedStrings[1847] ?? DecodeAndCache(1847, 62680, 3);
  public static string GetString1848() => CachedStrings[1848] ?? DecodeAndCache(1848, 62683, 8);
  public static string GetString1849() => CachedStrings[1849] ?? DecodeAndCache(1849, 62691, 32);
  public static string GetString1850() => CachedStrings[1850] ?? DecodeAndCache(1850, 62723, 30);
  public static string GetString1851() => CachedStrings[1851] ?? DecodeAndCache(1851, 62753, 31);
  public static string GetString1852() => CachedStrings[1852] ?? DecodeAndCache(1852, 62784, 29);
  /// <summary>
  /// 10 positions from 62813, then 5 from 62823 = 62813 + 10. Short and long entries interleave
  /// freely in this stretch.
  /// </summary>
  public static string GetString1853() => CachedStrings[1853] ?? DecodeAndCache(1853, 62813, 10);
  public static string GetString1854() => CachedStrings[1854] ?? DecodeAndCache(1854, 62823, 5);
  public static string GetString1855() => CachedStrings[1855] ?? DecodeAndCache(1855, 62828, 22);
  public static string GetString1856() => CachedStrings[1856] ?? DecodeAndCache(1856, 62850, 20);
  public static string GetString1857() => CachedStrings[1857] ?? DecodeAndCache(1857, 62870, 19);
  public static string GetString1858() => CachedStrings[1858] ?? DecodeAndCache(1858, 62889, 20);
  public static string GetString1859() => CachedStrings[1859] ?? DecodeAndCache(1859, 62909, 24);
  public static string GetString1860() => CachedStrings[1860] ?? DecodeAndCache(1860, 62933, 24);
  public static string GetString1861() => CachedStrings[1861] ?? DecodeAndCache(1861, 62957, 27);
  public static string GetString1862() => CachedStrings[1862] ?? DecodeAndCache(1862, 62984, 18);
  public static string GetString1863() => CachedStrings[1863] ?? DecodeAndCache(1863, 63002, 26);
  public static string GetString1864() => CachedStrings[1864] ?? DecodeAndCache(1864, 63028, 29);
  public static string GetString1865() => CachedStrings[1865] ?? DecodeAndCache(1865, 63057, 7);
  public static string GetString1866() => CachedStrings[1866] ?? DecodeAndCache(1866, 63064, 24);
  public static string GetString1867() => CachedStrings[1867] ?? DecodeAndCache(1867, 63088, 28);
  public static string GetString1868() => CachedStrings[1868] ?? DecodeAndCache(1868, 63116, 26);
  public static string GetString1869() => CachedStrings[1869] ?? DecodeAndCache(1869, 63142, 7);
  public static string GetString1870() => CachedStrings[1870] ?? DecodeAndCache(1870, 63149, 17);
  public static string GetString1871() => CachedStrings[1871] ?? DecodeAndCache(1871, 63166, 24);
  public static string GetString1872() => CachedStrings[1872] ?? DecodeAndCache(1872, 63190, 32);
  /// <summary>
  /// 29 positions from 63222, ending before 63251, where 1874 starts: 63222 + 29 = 63251.
  /// </summary>
  public static string GetString1873() => CachedStrings[1873] ?? DecodeAndCache(1873, 63222, 29);
  public static string GetString1874() => CachedStrings[1874] ?? DecodeAndCache(1874, 63251, 15);
  public static string GetString1875() => CachedStrings[1875] ?? DecodeAndCache(1875, 63266, 24);
  public static string GetString1876() => CachedStrings[1876] ?? DecodeAndCache(1876, 63290, 18);
  public static string GetString1877() => CachedStrings[1877] ?? DecodeAndCache(1877, 63308, 22);
  public static string GetString1878() => CachedStrings[1878] ?? DecodeAndCache(1878, 63330, 15);
  public static string GetString1879() => CachedStrings[1879] ?? DecodeAndCache(1879, 63345, 24);
  public static string GetString1880() => CachedStrings[1880] ?? DecodeAndCache(1880, 63369, 18);
  public static string GetString1881() => CachedStrings[1881] ?? DecodeAndCache(1881, 63387, 17);
  public static string GetString1882() => CachedStrings[1882] ?? DecodeAndCache(1882, 63404, 30);
  public static string GetString1883() => CachedStrings[1883] ?? DecodeAndCache(1883, 63434, 39);
  public static string GetString1884() => CachedStrings[1884] ?? DecodeAndCache(1884, 63473, 33);
  public static string GetString1885() => CachedStrings[1885] ?? DecodeAndCache(1885, 63506, 23);
  /// <summary>
  /// The largest span so far, 464 positions from 63529. It ends before 63529 + 464 = 63993, where
  /// 1887 starts with 173 more, ending before 64166.
  /// </summary>
  public static string GetString1886() => CachedStrings[1886] ?? DecodeAndCache(1886, 63529, 464);
  public static string GetString1887() => CachedStrings[1887] ?? DecodeAndCache(1887, 63993, 173);
  public static string GetString1888() => CachedStrings[1888] ?? DecodeAndCache(1888, 64166, 6);
  public static string GetString1889() => CachedStrings[1889] ?? DecodeAndCache(1889, 64172, 11);
  public static string GetString1890() => CachedStrings[1890] ?? DecodeAndCache(1890, 64183, 16);
  public static string GetString1891() => CachedStrings[1891] ?? DecodeAndCache(1891, 64199, 51);
  /// <summary>
  /// 115 positions from 64250; 64250 + 115 = 64365 is where the 8-position entry 1893 begins.
  /// </summary>
  public static string GetString1892() => CachedStrings[1892] ?? DecodeAndCache(1892, 64250, 115);
  public static string GetString1893() => CachedStrings[1893] ?? DecodeAndCache(1893, 64365, 8);
  public static string GetString1894() => CachedStrings[1894] ?? DecodeAndCache(1894, 64373, 5);
  public static string GetString1895() => CachedStrings[1895] ?? DecodeAndCache(1895, 64378, 27);
  public static string GetString1896() => CachedStrings[1896] ?? DecodeAndCache(1896, 64405, 21);
  public static string GetString1897() => CachedStrings[1897] ?? DecodeAndCache(1897, 64426, 26);
  public static string GetString1898() => CachedStrings[1898] ?? DecodeAndCache(1898, 64452, 20);
  public static string GetString1899() => CachedStrings[1899] ?? DecodeAndCache(1899, 64472, 25);
  /// <summary>
  /// Number 1900 starts at 64497 with 30 positions. From 1732 at 60873 to here, 168 entries have
  /// used 3624 positions, and that total equals 64497 - 60873, as the chain rule requires.
  /// </summary>
  public static string GetString1900() => CachedStrings[1900] ?? DecodeAndCache(1900, 64497, 30);
  public static string GetString1901() => CachedStrings[1901] ?? DecodeAndCache(1901, 64527, 29);
  public static string GetString1902() => CachedStrings[1902] ?? DecodeAndCache(1902, 64556, 25);
  public static string GetString1903() => CachedStrings[1903] ?? DecodeAndCache(1903, 64581, 28);
  public static string GetString1904() => CachedStrings[1904] ?? DecodeAndCache(1904, 64609, 9);
  public static string GetString1905() => CachedStrings[1905] ?? DecodeAndCache(1905, 64618, 26);
  public static string GetString1906() => CachedStrings[1906] ?? DecodeAndCache(1906, 64644, 10);
  public static string GetString1907() => CachedStrings[1907] ?? DecodeAndCache(1907, 64654, 19);
  public static string GetString1908() => CachedStrings[1908] ?? DecodeAndCache(1908, 64673, 17);
  public static string GetString1909() => CachedStrings[1909] ?? DecodeAndCache(1909, 64690, 19);
  /// <summary>
  /// 26 positions from 64709; the next entry begins at 64709 + 26 = 64735.
  /// </summary>
  public static string GetString1910() => CachedStrings[1910] ?? DecodeAndCache(1910, 64709, 26);
  public static string GetString1911() => CachedStrings[1911] ?? DecodeAndCache(1911, 64735, 17);
  public static string GetString1912() => CachedStrings[1912] ?? DecodeAndCache(1912, 64752, 30);
  public static string GetString1913() => CachedStrings[1913] ?? DecodeAndCache(1913, 64782, 19);
  public static string GetString1914() => CachedStrings[1914] ?? DecodeAndCache(1914, 64801, 16);
  public static string GetString1915() => CachedStrings[1915] ?? DecodeAndCache(1915, 64817, 9);
  public static string GetString1916() => CachedStrings[1916] ?? DecodeAndCache(1916, 64826, 14);
  public static string GetString1917() => CachedStrings[1917] ?? DecodeAndCache(1917, 64840, 13);
  public static string GetString1918() => CachedStrings[1918] ?? DecodeAndCache(1918, 64853, 20);
  public static string GetString1919() => CachedStrings[1919] ?? DecodeAndCache(1919, 64873, 21);
  public static string GetString1920() => CachedStrings[1920] ?? DecodeAndCache(1920, 64894, 7);
  public static string GetString1921() => CachedStrings[1921] ?? DecodeAndCache(1921, 64901, 7);
  public static string GetString1922() => CachedStrings[1922] ?? DecodeAndCache(1922, 64908, 25);
  public static string GetString1923() => CachedStrings[1923] ?? DecodeAndCache(1923, 64933, 36);
  public static string GetString1924() => CachedStrings[1924] ?? DecodeAndCache(1924, 64969, 23);
  /// <summary>
  /// 40 positions from 64992, ending before 65032. Two entries of 27 follow: 65032 + 27 = 65059 and
  /// 65059 + 27 = 65086.
  /// </summary>
  public static string GetString1925() => CachedStrings[1925] ?? DecodeAndCache(1925, 64992, 40);
  public static string GetString1926() => CachedStrings[1926] ?? DecodeAndCache(1926, 65032, 27);
  public static string GetString1927() => CachedStrings[1927] ?? DecodeAndCache(1927, 65059, 27);
  public static string GetString1928() => CachedStrings[1928] ?? DecodeAndCache(1928, 65086, 62);
  public static string GetString1929() => CachedStrings[1929] ?? DecodeAndCache(1929, 65148, 50);
  /// <summary>
  /// 68 positions from 65198; 65198 + 68 = 65266 starts 1931, which covers 61 more up to 65327.
  /// </summary>
  public static string GetString1930() => CachedStrings[1930] ?? DecodeAndCache(1930, 65198, 68);
  public static string GetString1931() => CachedStrings[1931] ?? DecodeAndCache(1931, 65266, 61);
  public static string GetString1932() => CachedStrings[1932] ?? DecodeAndCache(1932, 65327, 59);
  public static string GetString1933() => CachedStrings[1933] ?? DecodeAndCache(1933, 65386, 13);
  public static string GetString1934() => CachedStrings[1934] ?? DecodeAndCache(1934, 65399, 10);
  public static string GetString1935() => CachedStrings[1935] ?? DecodeAndCache(1935, 65409, 28);
  public static string GetString1936() => CachedStrings[1936] ?? DecodeAndCache(1936, 65437, 37);
  /// <summary>
  /// A three-position entry at 65474, then 1938 at 65477 with 2, and 1939 at 65479 = 65477 + 2. The
  /// short entries chain the same way.
  /// </summary>
  public static string GetString1937() => CachedStrings[1937] ?? DecodeAndCache(1937, 65474, 3);
  public static string GetString1938() => CachedStrings[1938] ?? DecodeAndCache(1938, 65477, 2);
  public static string GetString1939() => CachedStrings[1939] ?? DecodeAndCache(1939, 65479, 24);
  public static string GetString1940() => CachedStrings[1940] ?? DecodeAndCache(1940, 65503, 7);
  public static string GetString1941() => CachedStrings[1941] ?? DecodeAndCache(1941, 65510, 15);
  public static string GetString1942() => CachedStrings[1942] ?? DecodeAndCache(1942, 65525, 14);
  public static string GetString1943() => CachedStrings[1943] ?? DecodeAndCache(1943, 65539, 60);
  /// <summary>
  /// 111 positions from 65599, ending before 65599 + 111 = 65710, where a 4-position entry begins.
  /// </summary>
  public static string GetString1944() => CachedStrings[1944] ?? DecodeAndCache(1944, 65599, 111);
  public static string GetString1945() => CachedStrings[1945] ?? DecodeAndCache(1945, 65710, 4);
  public static string GetString1946() => CachedStrings[1946] ?? DecodeAndCache(1946, 65714, 47);
  public static string GetString1947() => CachedStrings[1947] ?? DecodeAndCache(1947, 65761, 41);
  public static string GetString1948() => CachedStrings[1948] ?? DecodeAndCache(1948, 65802, 66);
  /// <summary>
  /// Entries 1949 and 1950 both span 67 positions, starting at 65868 and at 65935 = 65868 + 67.
  /// DecodeAndCache receives a different offset for each, so they are decoded from different spans.
  /// </summary>
  public static string GetString1949() => CachedStrings[1949] ?? DecodeAndCache(1949, 65868, 67);
  public static string GetString1950() => CachedStrings[1950] ?? DecodeAndCache(1950, 65935, 67);
  public static string GetString1951() => CachedStrings[1951] ?? DecodeAndCache(1951, 66002, 40);
  public static string GetString1952() => CachedStrings[1952] ?? DecodeAndCache(1952, 66042, 30);
  public static string GetString1953() => CachedStrings[1953] ?? DecodeAndCache(1953, 66072, 121);
  public static string GetString1954() => CachedStrings[1954] ?? DecodeAndCache(1954, 66193, 16);
  /// <summary>
  /// 152 positions from 66209, then 145 from 66361 = 66209 + 152. After both, entry 1957 begins at
  /// 66361 + 145 = 66506.
  /// </summary>
  public static string GetString1955() => CachedStrings[1955] ?? DecodeAndCache(1955, 66209, 152);
  public static string GetString1956() => CachedStrings[1956] ?? DecodeAndCache(1956, 66361, 145);
  public static string GetString1957() => CachedStrings[1957] ?? DecodeAndCache(1957, 66506, 31);
  public static string GetString1958() => CachedStrings[1958] ?? DecodeAndCache(1958, 66537, 36);
  public static string GetString1959() => CachedStrings[1959] ?? DecodeAndCache(1959, 66573, 67);
  public static string GetString1960() => CachedStrings[1960] ?? DecodeAndCache(1960, 66640, 93);
  public static string GetString1961() => CachedStrings[1961] ?? DecodeAndCache(1961, 66733, 62);
  public static string GetString1962() => CachedStrings[1962] ?? DecodeAndCache(1962, 66795, 125);
  /// <summary>
  /// Two neighbours of length 5, at 66920 and at 66925 = 66920 + 5, followed by 1965 at 66930. Each
  /// checks its own slot, 1963 or 1964, before decoding.
  /// </summary>
  public static string GetString1963() => CachedStrings[1963] ?? DecodeAndCache(1963, 66920, 5);
  public static string GetString1964() => CachedStrings[1964] ?? DecodeAndCache(1964, 66925, 5);
  public static string GetString1965() => CachedStrings[1965] ?? DecodeAndCache(1965, 66930, 36);
  public static string GetString1966() => CachedStrings[1966] ?? DecodeAndCache(1966, 66966, 6);
  public static string GetString1967() => CachedStrings[1967] ?? DecodeAndCache(1967, 66972, 5);
  /// <summary>
  /// 219 positions from 66977, then 266 from 67196 = 66977 + 219. Together they take 485 positions
  /// and bring 1970 to 67196 + 266 = 67462.
  /// </summary>
  public static string GetString1968() => CachedStrings[1968] ?? DecodeAndCache(1968, 66977, 219);
  public static string GetString1969() => CachedStrings[1969] ?? DecodeAndCache(1969, 67196, 266);
  public static string GetString1970() => CachedStrings[1970] ?? DecodeAndCache(1970, 67462, 5);
  public static string GetString1971() => CachedStrings[1971] ?? DecodeAndCache(1971, 67467, 4);
  public static string GetString1972() => CachedStrings[1972] ?? DecodeAndCache(1972, 67471, 30);
  public static string GetString1973() => CachedStrings[1973] ?? DecodeAndCache(1973, 67501, 39);
  public static string GetString1974() => CachedStrings[1974] ?? DecodeAndCache(1974, 67540, 34);
  public static string GetString1975() => CachedStrings[1975] ?? DecodeAndCache(1975, 67574, 71);
  public static string GetString1976() => CachedStrings[1976] ?? DecodeAndCache(1976, 67645, 6);
  public static string GetString1977() => CachedStrings[1977] ?? DecodeAndCache(1977, 67651, 5);
  public static string GetString1978() => CachedStrings[1978] ?? DecodeAndCache(1978, 67656, 42);
  public static string GetString1979() => CachedStrings[1979] ?? DecodeAndCache(1979, 67698, 71);
  public static string GetString1980() => CachedStrings[1980] ?? DecodeAndCache(1980, 67769, 31);
  public static string GetString1981() => CachedStrings[1981] ?? DecodeAndCache(1981, 67800, 121);
  public static string GetString1982() => CachedStrings[1982] ?? DecodeAndCache(1982, 67921, 63);
  public static string GetString1983() => CachedStrings[1983] ?? DecodeAndCache(1983, 67984, 52);
  public static string GetString1984() => CachedStrings[1984] ?? DecodeAndCache(1984, 68036, 38);
  public static string GetString1985() => CachedStrings[1985] ?? DecodeAndCache(1985, 68074, 36);
  /// <summary>
  /// 281 positions from 68110, ending before 68110 + 281 = 68391, the start of 1987.
  /// </summary>
  public static string GetString1986() => CachedStrings[1986] ?? DecodeAndCache(1986, 68110, 281);
  public static string GetString1987() => CachedStrings[1987] ?? DecodeAndCache(1987, 68391, 38);
  public static string GetString1988() => CachedStrings[1988] ?? DecodeAndCache(1988, 68429, 168);
  public static string GetString1989() => CachedStrings[1989] ?? DecodeAndCache(1989, 68597, 31);
  public static string GetString1990() => CachedStrings[1990] ?? DecodeAndCache(1990, 68628, 112);
  public static string GetString1991() => CachedStrings[1991] ?? DecodeAndCache(1991, 68740, 35);
  /// <summary>
  /// 107 positions from 68775, then 81 from 68882 = 68775 + 107.
  /// </summary>
  public static string GetString1992() => CachedStrings[1992] ?? DecodeAndCache(1992, 68775, 107);
  public static string GetString1993() => CachedStrings[1993] ?? DecodeAndCache(1993, 68882, 81);
  public static string GetString1994() => CachedStrings[1994] ?? DecodeAndCache(1994, 68963, 52);
  public static string GetString1995() => CachedStrings[1995] ?? DecodeAndCache(1995, 69015, 50);
  public static string GetString1996() => CachedStrings[1996] ?? DecodeAndCache(1996, 69065, 42);
  public static string GetString1997() => CachedStrings[1997] ?? DecodeAndCache(1997, 69107, 45);
  public static string GetString1998() => CachedStrings[1998] ?? DecodeAndCache(1998, 69152, 37);
  public static string GetString1999() => CachedStrings[1999] ?? DecodeAndCache(1999, 69189, 87);
  /// <summary>
  /// Number 2000 starts at 69276: it comes 268 entries after 1732, which together use 69276 - 60873
  /// = 8403 positions.
  /// </summary>
  public static string GetString2000() => CachedStrings[2000] ?? DecodeAndCache(2000, 69276, 35);
  public static string GetString2001() => CachedStrings[2001] ?? DecodeAndCache(2001, 69311, 34);
  public static string GetString2002() => CachedStrings[2002] ?? DecodeAndCache(2002, 69345, 19);
  public static string GetString2003() => CachedStrings[2003] ?? DecodeAndCache(2003, 69364, 42);
  public static string GetString2004() => CachedStrings[2004] ?? DecodeAndCache(2004, 69406, 28);
  public static string GetString2005() => CachedStrings[2005] ?? DecodeAndCache(2005, 69434, 175);
  /// <summary>
  /// The longest span in the table, 708 positions from 69609. It ends before 69609 + 708 = 70317,
  /// where 2007 starts. Even this one goes through the same null test, so it is decoded only while
  /// slot 2006 is null.
  /// </summary>
  public static string GetString2006() => CachedStrings[2006] ?? DecodeAndCache(2006, 69609, 708);
  public static string GetString2007() => CachedStrings[2007] ?? DecodeAndCache(2007, 70317, 25);
  public static string GetString2008() => CachedStrings[2008] ?? DecodeAndCache(2008, 70342, 137);
  public static string GetString2009() => CachedStrings[2009] ?? DecodeAndCache(2009, 70479, 38);
  public static string GetString2010() => CachedStrings[2010] ?? DecodeAndCache(2010, 70517, 23);
  public static string GetString2011() => CachedStrings[2011] ?? DecodeAndCache(2011, 70540, 37);
  /// <summary>
  /// 285 positions from 70577; 70577 + 285 = 70862 is the offset of 2013.
  /// </summary>
  public static string GetString2012() => CachedStrings[2012] ?? DecodeAndCache(2012, 70577, 285);
  public static string GetString2013() => CachedStrings[2013] ?? DecodeAndCache(2013, 70862, 35);
  public static string GetString2014() => CachedStrings[2014] ?? DecodeAndCache(2014, 70897, 122);
  public static string GetString2015() => CachedStrings[2015] ?? DecodeAndCache(2015, 71019, 32);
  public static string GetString2016() => CachedStrings[2016] ?? DecodeAndCache(2016, 71051, 165);
  public static string GetString2017() => CachedStrings[2017] ?? DecodeAndCache(2017, 71216, 46);
  public static string GetString2018() => CachedStrings[2018] ?? DecodeAndCache(2018, 71262, 185);
  public static string GetString2019() => CachedStrings[2019] ?? DecodeAndCache(2019, 71447, 35);
  public static string GetString2020() => CachedStrings[2020] ?? DecodeAndCache(2020, 71482, 166);
  public static string GetString2021() => CachedStrings[2021] ?? DecodeAndCache(2021, 71648, 37);
  public static string GetString2022() => CachedStrings[2022] ?? DecodeAndCache(2022, 71685, 143);
  /// <summary>
  /// 34 positions from 71828; 2024 begins at 71828 + 34 = 71862 and covers 129 more.
  /// </summary>
  public static string GetString2023() => CachedStrings[2023] ?? DecodeAndCache(2023, 71828, 34);
  public static string GetString2024() => CachedStrings[2024] ?? DecodeAndCache(2024, 71862, 129);
  public static string GetString2025() => CachedStrings[2025] ?? DecodeAndCache(2025, 71991, 31);
  public static string GetString2026() => CachedStrings[2026] ?? DecodeAndCache(2026, 72022, 186);
  public static string GetString2027() => CachedStrings[2027] ?? DecodeAndCache(2027, 72208, 179);
  public static string GetString2028() => CachedStrings[2028] ?? DecodeAndCache(2028, 72387, 27);
  public static string GetString2029() => CachedStrings[2029] ?? DecodeAndCache(2029, 72414, 188);
  public static string GetString2030() => CachedStrings[2030] ?? DecodeAndCache(2030, 72602, 25);
  /// <summary>
  /// 518 positions from 72627, the second longest span. 72627 + 518 = 73145 starts the 16-position
  /// entry 2032, and 73145 + 16 = 73161 starts 2033.
  /// </summary>
  public static string GetString2031() => CachedStrings[2031] ?? DecodeAndCache(2031, 72627, 518);
  public static string GetString2032() => CachedStrings[2032] ?? DecodeAndCache(2032, 73145, 16);
  /// <summary>
  /// 333 positions from 73161. After it the run turns to short entries, beginning with 2034 at
  /// 73161 + 333 = 73494.
  /// </summary>
  public static string GetString2033() => CachedStrings[2033] ?? DecodeAndCache(2033, 73161, 333);
  public static string GetString2034() => CachedStrings[2034] ?? DecodeAndCache(2034, 73494, 6);
  public static string GetString2035() => CachedStrings[2035] ?? DecodeAndCache(2035, 73500, 6);
  public static string GetString2036() => CachedStrings[2036] ?? DecodeAndCache(2036, 73506, 16);
  public static string GetString2037() => CachedStrings[2037] ?? DecodeAndCache(2037, 73522, 18);
  public static string GetString2038() => CachedStrings[2038] ?? DecodeAndCache(2038, 73540, 4);
  public static string GetString2039() => CachedStrings[2039] ?? DecodeAndCache(2039, 73544, 14);
  public static string GetString2040() => CachedStrings[2040] ?? DecodeAndCache(2040, 73558, 8);
  public static string GetString2041() => CachedStrings[2041] ?? DecodeAndCache(2041, 73566, 3);
  public static string GetString2042() => CachedStrings[2042] ?? DecodeAndCache(2042, 73569, 6);
  /// <summary>
  /// From 2041 to 2051 the spans are 1 to 7 positions long. Here 73575 + 4 = 73579 gives the start
  /// of 2044, which covers two.
  /// </summary>
  public static string GetString2043() => CachedStrings[2043] ?? DecodeAndCache(2043, 73575, 4);
  public static string GetString2044() => CachedStrings[2044] ?? DecodeAndCache(2044, 73579, 2);
  public static string GetString2045() => CachedStrings[2045] ?? DecodeAndCache(2045, 73581, 7);
  public static string GetString2046() => CachedStrings[2046] ?? DecodeAndCache(2046, 73588, 6);
  public static string GetString2047() => CachedStrings[2047] ?? DecodeAndCache(2047, 73594, 2);
  /// <summary>
  /// A one-position span again, like 1735: 73596 + 1 = 73597, the offset of 2049. Lengths as small
  /// as 1 take the same path as the long ones.
  /// </summary>
  public static string GetString2048() => CachedStrings[2048] ?? DecodeAndCache(2048, 73596, 1);
  public static string GetString2049() => CachedStrings[2049] ?? DecodeAndCache(2049, 73597, 5);
  public static string GetString2050() => CachedStrings[2050] ?? DecodeAndCache(2050, 73602, 6);
  public static string GetString2051() => CachedStrings[2051] ?? DecodeAndCache(2051, 73608, 6);
  public static string GetString2052() => CachedStrings[2052] ?? DecodeAndCache(2052, 73614, 12);
  public static string GetString2053() => CachedStrings[2053] ?? DecodeAndCache(2053, 73626, 18);
  public static string GetString2054() => CachedStrings[2054] ?? DecodeAndCache(2054, 73644, 19);
  public static string GetString2055() => CachedStrings[2055] ?? DecodeAndCache(2055, 73663, 29);
  /// <summary>
  /// 27 positions from 73692; 73692 + 27 = 73719, the offset of 2057.
  /// </summary>
  public static string GetString2056() => CachedStrings[2056] ?? DecodeAndCache(2056, 73692, 27);
  public static string GetString2057() => CachedStrings[2057] ?? DecodeAndCache(2057, 73719, 25);
  public static string GetString2058() => CachedStrings[2058] ?? DecodeAndCache(2058, 73744, 44);
  /// <summary>
  /// 140 positions from 73788; 73788 + 140 = 73928 is where 2060 begins.
  /// </summary>
  public static string GetString2059() => CachedStrings[2059] ?? DecodeAndCache(2059, 73788, 140);
  public static string GetString2060() => CachedStrings[2060] ?? DecodeAndCache(2060, 73928, 6);
  public static string GetString2061() => CachedStrings[2061] ?? DecodeAndCache(2061, 73934, 15);
  public static string GetString2062() => CachedStrings[2062] ?? DecodeAndCache(2062, 73949, 26);
  public static string GetString2063() => CachedStrings[2063] ?? DecodeAndCache(2063, 73975, 31);
  public static string GetString2064() => CachedStrings[2064] ?? DecodeAndCache(2064, 74006, 34);
  public static string GetString2065() => CachedStrings[2065] ?? DecodeAndCache(2065, 74040, 22);
  public static string GetString2066() => CachedStrings[2066] ?? DecodeAndCache(2066, 74062, 31);
  /// <summary>
  /// Last entry: 31 positions from 74093, so the run ends just before 74093 + 31 = 74124. That
  /// makes 2067 the highest index CachedStrings must accept for these accessors. Across all 336
  /// entries the lengths sum to 74124 - 60873 = 13251, as the chain rule yields. An entry added
  /// after this one would, under the same rule, start at 74124.
  /// </summary>
  public static string GetString2067() => CachedStrings[2067] ?? DecodeAndCache(2067, 74093, 31);
}
