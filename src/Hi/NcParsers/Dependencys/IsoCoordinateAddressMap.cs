/*
 * Translates work-offset ids for G54–G59 and G54.1 P1–P48 to and from blocks of system-variable
 * addresses, and moves X/Y/Z offsets in and out of a caller-owned address-to-value dictionary.
 * TryResolveBase gives a block's base address, and TryRead and Write use that address and the next
 * two. EnumerateCoordinateIds reports blocks with any axis slot present. DescribeAddress maps one
 * address back to a label.
 */
using App.Localization;
using Hi.Geom;
using System.Collections.Generic;
using System.Globalization;

namespace Hi.NcParsers.Dependencys
{
	/// <summary>
	/// ISO system-variable block assignment corresponding to G54..G59 and G54.1 P1..P48.
	/// One block is 20 address slots, and the three axes X/Y/Z are the first three.
	/// </summary>
	public static class IsoCoordinateAddressMap
	{
		public const int G54Base = 5221;       // G54 X
		public const int G54p1P1Base = 7001;   // G54.1 P1 X (each block is stride=20)
		public const int Stride = 20;

		public const int G5xCount = 6;          // G54..G59
		public const int G54p1PCount = 48;      // P1..P48

		/// <summary>
		/// Joined directly to the number, e.g. G54p1CoordinateId(7) gives "G54.1P7", which
		/// TryParseG54p1Index reads back as 7.
		/// </summary>
		public const string G54p1CoordinateIdPrefix = "G54.1P";

		public static string G54p1CoordinateId(int p)
			=> $"{G54p1CoordinateIdPrefix}{p.ToString(CultureInfo.InvariantCulture)}";

		public static bool TryParseG54p1Index(string coordId, out int p)
		{
			p = 0;
			// The length check rejects a bare prefix, yet any integer after it, including 0 or a
			// signed value, returns true, so callers must check the 1–48 range as TryResolveBase
			// does.
			return coordId != null && coordId.Length > G54p1CoordinateIdPrefix.Length
				&& coordId.StartsWith(G54p1CoordinateIdPrefix)
				&& int.TryParse(coordId.Substring(G54p1CoordinateIdPrefix.Length),
					NumberStyles.Integer, CultureInfo.InvariantCulture, out p);
		}

		/// <summary>
		/// Returns the base address of the coordinate system (null for others).
		/// G54-G59 = <see cref="G54Base"/> + (id-4)*<see cref="Stride"/>. G54.1 Pq = <see cref="G54p1P1Base"/> + (q-1)*<see cref="Stride"/>.
		/// </summary>
		public static int? TryResolveBase(string coordId)
		{
			if (coordId == null) return null;

			if (coordId.Length == 3 && coordId[0] == 'G' && coordId[1] == '5' &&
				coordId[2] >= '4' && coordId[2] <= '9')
			{
				// E.g. "G56": 5221 + 2 * 20 = 5261.
				return G54Base + (coordId[2] - '4') * Stride;
			}

			if (TryParseG54p1Index(coordId, out int p) && p >= 1 && p <= G54p1PCount)
			{
				// E.g. P3: 7001 + 2 * 20 = 7041, and P48 gives 7941, the last block.
				return G54p1P1Base + (p - 1) * Stride;
			}

			return null;
		}

		public static string DescribeAddress(int addr)
		{
			int? offset = null;
			string block = null;

			if (addr >= G54Base && addr < G54Base + G5xCount * Stride)
			{
				// E.g. 5262: 41 % 20 = 1 and 41 / 20 = 2, so the label is block G56, axis Y.
				offset = (addr - G54Base) % Stride;
				block = $"G{54 + (addr - G54Base) / Stride}";
			}
			else if (addr >= G54p1P1Base && addr < G54p1P1Base + G54p1PCount * Stride)
			{
				offset = (addr - G54p1P1Base) % Stride;
				block = $"{G54p1CoordinateIdPrefix}{(addr - G54p1P1Base) / Stride + 1}";
			}
			else
			{
				return null;
			}

			// Only the first three slots of a block are axes; e.g. 5224 has offset 3 and yields
			// null.
			if (offset < 0 || offset > 2) return null;
			return $"{block}{StringTable.GetString489()}{"XYZ"[offset.Value]}{StringTable.CachedString756()}";
		}

		/// <summary>
		/// Returns false if all of the three axes of the corresponding block are missing.
		/// Missing axes are filled with 0.
		/// </summary>
		public static bool TryRead(IDictionary<int, double> systemParams, int baseAddr, out vec3d_t offset)
		{
			bool hasX = systemParams.ContainsKey(baseAddr),
				 hasY = systemParams.ContainsKey(baseAddr + 1),
				 hasZ = systemParams.ContainsKey(baseAddr + 2);
			if (!hasX && !hasY && !hasZ)
			{
				offset = default;
				return false;
			}

			// E.g. with only baseAddr + 1 present at 1.5, the result is (0, 1.5, 0) and true.
			offset = new vec3d_t(
				systemParams.TryGetValue(baseAddr, out double x) ? x : 0,
				systemParams.TryGetValue(baseAddr + 1, out double y) ? y : 0,
				systemParams.TryGetValue(baseAddr + 2, out double z) ? z : 0);
			return true;
		}

		public static void Write(IDictionary<int, double> systemParams, int baseAddr, vec3d_t offset)
		{
			// Adds or overwrites just the three axis slots, leaving the block's other 17 slots
			// untouched.
			systemParams[baseAddr + 0] = offset.X;
			systemParams[baseAddr + 1] = offset.Y;
			systemParams[baseAddr + 2] = offset.Z;
		}

		public static IEnumerable<string> EnumerateCoordinateIds(IDictionary<int, double> systemParams)
		{
			// G54–G59 are reported before G54.1 P1–P48, each in ascending order.
			for (int i = 0; i < G5xCount; i++)
			{
				int b = G54Base + i * Stride;
				if (systemParams.ContainsKey(b + 0) || systemParams.ContainsKey(b + 1) || systemParams.ContainsKey(b + 2))
				{
					yield return $"G{54 + i}";
				}
			}
			for (int p = 1; p <= G54p1PCount; p++)
			{
				int b = G54p1P1Base + (p - 1) * Stride;
				if (systemParams.ContainsKey(b + 0) || systemParams.ContainsKey(b + 1) || systemParams.ContainsKey(b + 2))
				{
					yield return $"{G54p1CoordinateIdPrefix}{p}";
				}
			}
		}

		/// <summary>Fills the X/Y/Z slots of G54..G59 and G54.1 P1-P48 with 0.</summary>
		public static void SeedAllDefaults(IDictionary<int, double> systemParams)
		{
			// Overwrites existing values with 0, so it must run before real offsets are loaded; it
			// writes 54 blocks × 3 = 162 entries.
			for (int i = 0; i < G5xCount; i++)
			{
				int b = G54Base + i * Stride;
				systemParams[b + 0] = 0;
				systemParams[b + 1] = 0;
				systemParams[b + 2] = 0;
			}
			for (int p = 1; p <= G54p1PCount; p++)
			{
				int b = G54p1P1Base + (p - 1) * Stride;
				systemParams[b + 0] = 0;
				systemParams[b + 1] = 0;
				systemParams[b + 2] = 0;
			}
		}
	}
}
