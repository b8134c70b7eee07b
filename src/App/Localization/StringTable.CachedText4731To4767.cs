/*
 * Returns strings by fixed index, one accessor for each index from 4731 to 4767. Each accessor
 * reads its slot in the shared CachedStrings table and returns it when it is non-null. Only when
 * the slot is null does it call DecodeAndCache with the index and two integers, and it returns
 * that call's result. The second integer of each call equals the previous call's second plus third
 * integer, so the pairs chain end to end across the whole run.
 */
namespace App.Localization
{
	internal partial class StringTable
	{
		/// <summary>
		/// The number 4731 is both this method's suffix and the slot it reads, so a copied or
		/// renamed accessor must keep the two in step.
		/// </summary>
		public static string CachedText4731()
		{
			int num = 4731;
			// With ?? a slot that already holds a string is returned without calling
			// DecodeAndCache. On a first call with slot 4731 null, the arguments are (4731,
			// 162942, 38).
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 162942, 38);
		}

		public static string CachedText4732()
		{
			int num = 4732;
			// 162980 is 162942 + 38 from the accessor above. Changing any third argument shifts
			// the second argument of every later accessor in this chain.
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 162980, 111);
		}

		public static string CachedText4733()
		{
			int num = 4733;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163091, 37);
		}

		public static string CachedText4734()
		{
			int num = 4734;
			// 194 is the largest third argument in this run, and 163128 + 194 = 163322 becomes the
			// second argument for 4735.
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163128, 194);
		}

		public static string CachedText4735()
		{
			int num = 4735;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163322, 40);
		}

		public static string CachedText4736()
		{
			int num = 4736;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163362, 115);
		}

		public static string CachedText4737()
		{
			int num = 4737;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163477, 35);
		}

		public static string CachedText4738()
		{
			int num = 4738;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163512, 111);
		}

		public static string CachedText4739()
		{
			int num = 4739;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163623, 43);
		}

		public static string CachedText4740()
		{
			int num = 4740;
			// 163666 + 129 = 163795, which is the second argument passed by 4741.
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163666, 129);
		}

		public static string CachedText4741()
		{
			int num = 4741;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163795, 32);
		}

		public static string CachedText4742()
		{
			int num = 4742;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163827, 117);
		}

		public static string CachedText4743()
		{
			int num = 4743;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163944, 30);
		}

		public static string CachedText4744()
		{
			int num = 4744;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 163974, 70);
		}

		public static string CachedText4745()
		{
			int num = 4745;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164044, 38);
		}

		public static string CachedText4746()
		{
			int num = 4746;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164082, 123);
		}

		public static string CachedText4747()
		{
			int num = 4747;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164205, 27);
		}

		public static string CachedText4748()
		{
			int num = 4748;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164232, 112);
		}

		public static string CachedText4749()
		{
			int num = 4749;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164344, 24);
		}

		public static string CachedText4750()
		{
			int num = 4750;
			// 4750 passes 10, so 4751 picks up at 164368 + 10 = 164378.
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164368, 10);
		}

		public static string CachedText4751()
		{
			int num = 4751;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164378, 117);
		}

		public static string CachedText4752()
		{
			int num = 4752;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164495, 9);
		}

		public static string CachedText4753()
		{
			int num = 4753;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164504, 29);
		}

		public static string CachedText4754()
		{
			int num = 4754;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164533, 113);
		}

		public static string CachedText4755()
		{
			int num = 4755;
			// 4755 through 4760 each pass 12, so their second arguments rise by exactly 12, from
			// 164646 to 164706.
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164646, 12);
		}

		public static string CachedText4756()
		{
			int num = 4756;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164658, 12);
		}

		public static string CachedText4757()
		{
			int num = 4757;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164670, 12);
		}

		public static string CachedText4758()
		{
			int num = 4758;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164682, 12);
		}

		public static string CachedText4759()
		{
			int num = 4759;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164694, 12);
		}

		public static string CachedText4760()
		{
			int num = 4760;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164706, 12);
		}

		public static string CachedText4761()
		{
			int num = 4761;
			// After the run of 12s, 164706 + 12 = 164718 gives 4761 its second argument.
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164718, 21);
		}

		public static string CachedText4762()
		{
			int num = 4762;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164739, 22);
		}

		public static string CachedText4763()
		{
			int num = 4763;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164761, 10);
		}

		public static string CachedText4764()
		{
			int num = 4764;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164771, 19);
		}

		public static string CachedText4765()
		{
			int num = 4765;
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164790, 12);
		}

		public static string CachedText4766()
		{
			int num = 4766;
			// 164802 + 47 = 164849 carries into 4767.
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164802, 47);
		}

		public static string CachedText4767()
		{
			int num = 4767;
			// This is the last pair in the chain, and its sum is 164849 + 82 = 164931.
			return StringTable.CachedStrings[num] ?? StringTable.DecodeAndCache(num, 164849, 82);
		}
	}
}
