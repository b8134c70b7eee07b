/*
 * Gives each text number from 4067 to 4398 its own public static accessor. The accessor reads that
 * number's entry in CachedStrings and, only when the entry is null, calls DecodeAndCache with the
 * same number, a start offset and a length. All accessors share CachedStrings and DecodeAndCache,
 * so the first call for a number does the decoding and later calls return the stored entry. The
 * accessors can be called in any order and do not depend on one another. Their slices lie end to
 * end: each start equals the previous start plus the previous length, covering 139794 up to
 * 151896.
 */
#pragma warning disable 8618, 0219

namespace App.Localization
{
	internal partial class StringTable
	{
		/// <summary>
		/// The class is internal, so this public static accessor can be reached only from code in
		/// the same assembly. Callers need no instance and pass no arguments, because the number,
		/// the offset and the length are fixed in the body. CachedStrings is read here without an
		/// instance, so it must be static and is shared by every caller.
		/// </summary>
		public static string GetString4067() {
			// The ?? operator evaluates DecodeAndCache only when CachedStrings[4067] is null, so a
			// non-null entry is returned with no decoding at all. This slice starts at 139794 and
			// spans 160, so it ends at 139954, exactly where GetString4068 begins.
			return CachedStrings[4067] ?? DecodeAndCache(4067, 139794, 160);
		}
		/// <summary>
		/// Three numbers are kept equal in every accessor below: the number in the method name, the
		/// CachedStrings index and the first DecodeAndCache argument, here all 4068. This keeps the
		/// lookup and its decode pointed at the same text.
		/// </summary>
		public static string GetString4068() {
			// Start 139954 is the previous start 139794 plus the previous length 160. Length 20
			// puts the next start at 139974.
			return CachedStrings[4068] ?? DecodeAndCache(4068, 139954, 20);
		}
		/// <summary>
		/// If DecodeAndCache ever returns null for a number, the entry stays null. The ?? then
		/// sends every later call back to DecodeAndCache, so the cache only saves work for non-null
		/// results.
		/// </summary>
		public static string GetString4069() {
			// At 280 this is one of the longer slices in the range. 139974 + 280 = 140254, the
			// start that GetString4070 uses.
			return CachedStrings[4069] ?? DecodeAndCache(4069, 139974, 280);
		}
		public static string GetString4070() {
			// A change to any length must move every later start by the same amount to keep the
			// slices contiguous. For example, if 4070 grew from 24 to 25, 4071 would start at
			// 140279 instead of 140278, and every start down to 4398 would shift by one.
			return CachedStrings[4070] ?? DecodeAndCache(4070, 140254, 24);
		}
		public static string GetString4071() {
			// 140278 + 48 = 140326, which is where GetString4072 starts.
			return CachedStrings[4071] ?? DecodeAndCache(4071, 140278, 48);
		}
		public static string GetString4072() {
			// Three short slices in a row: 140326 + 21 = 140347 for 4073, then 140347 + 25 =
			// 140372 for 4074.
			return CachedStrings[4072] ?? DecodeAndCache(4072, 140326, 21);
		}
		public static string GetString4073() {
			return CachedStrings[4073] ?? DecodeAndCache(4073, 140347, 25);
		}
		public static string GetString4074() {
			// 140372 + 119 = 140491, which is why the two length-7 slices that follow start at
			// 140491 and 140498.
			return CachedStrings[4074] ?? DecodeAndCache(4074, 140372, 119);
		}
		public static string GetString4075() {
			// Equal lengths in a row give starts the same distance apart. Here 4075 starts at
			// 140491 and 4076 at 140498, seven apart, and 4077 starts at 140505.
			return CachedStrings[4075] ?? DecodeAndCache(4075, 140491, 7);
		}
		public static string GetString4076() {
			return CachedStrings[4076] ?? DecodeAndCache(4076, 140498, 7);
		}
		public static string GetString4077() {
			// Length 3 is among the smallest here. 140505 + 3 = 140508 gives the start of
			// GetString4078.
			return CachedStrings[4077] ?? DecodeAndCache(4077, 140505, 3);
		}
		public static string GetString4078() {
			// 140508 + 29 = 140537, the start of the next length-3 slice, which in turn ends at
			// 140540.
			return CachedStrings[4078] ?? DecodeAndCache(4078, 140508, 29);
		}
		public static string GetString4079() {
			return CachedStrings[4079] ?? DecodeAndCache(4079, 140537, 3);
		}
		public static string GetString4080() {
			// 140540 + 27 = 140567. The 11-long slice of 4081 begins there and ends at 140578.
			return CachedStrings[4080] ?? DecodeAndCache(4080, 140540, 27);
		}
		public static string GetString4081() {
			return CachedStrings[4081] ?? DecodeAndCache(4081, 140567, 11);
		}
		public static string GetString4082() {
			return CachedStrings[4082] ?? DecodeAndCache(4082, 140578, 34);
		}
		public static string GetString4083() {
			return CachedStrings[4083] ?? DecodeAndCache(4083, 140612, 14);
		}
		public static string GetString4084() {
			return CachedStrings[4084] ?? DecodeAndCache(4084, 140626, 23);
		}
		public static string GetString4085() {
			// Two mid-sized slices follow one another: 140649 + 54 = 140703 for 4086, then 140703
			// + 60 = 140763 for 4087.
			return CachedStrings[4085] ?? DecodeAndCache(4085, 140649, 54);
		}
		public static string GetString4086() {
			return CachedStrings[4086] ?? DecodeAndCache(4086, 140703, 60);
		}
		public static string GetString4087() {
			return CachedStrings[4087] ?? DecodeAndCache(4087, 140763, 24);
		}
		public static string GetString4088() {
			return CachedStrings[4088] ?? DecodeAndCache(4088, 140787, 20);
		}
		public static string GetString4089() {
			// A length of 5 moves the next start only from 140807 to 140812.
			return CachedStrings[4089] ?? DecodeAndCache(4089, 140807, 5);
		}
		public static string GetString4090() {
			return CachedStrings[4090] ?? DecodeAndCache(4090, 140812, 10);
		}
		public static string GetString4091() {
			return CachedStrings[4091] ?? DecodeAndCache(4091, 140822, 37);
		}
		public static string GetString4092() {
			// A 173-long slice: 140859 + 173 = 141032, the start of GetString4093.
			return CachedStrings[4092] ?? DecodeAndCache(4092, 140859, 173);
		}
		public static string GetString4093() {
			return CachedStrings[4093] ?? DecodeAndCache(4093, 141032, 32);
		}
		public static string GetString4094() {
			return CachedStrings[4094] ?? DecodeAndCache(4094, 141064, 26);
		}
		public static string GetString4095() {
			// 141090 + 107 = 141197, which GetString4096 uses as its start.
			return CachedStrings[4095] ?? DecodeAndCache(4095, 141090, 107);
		}
		public static string GetString4096() {
			return CachedStrings[4096] ?? DecodeAndCache(4096, 141197, 30);
		}
		public static string GetString4097() {
			return CachedStrings[4097] ?? DecodeAndCache(4097, 141227, 52);
		}
		public static string GetString4098() {
			return CachedStrings[4098] ?? DecodeAndCache(4098, 141279, 41);
		}
		public static string GetString4099() {
			// 141320 + 156 = 141476 gives the start of 4100. Long and short slices alternate, so
			// the lengths do not rise or fall in any order.
			return CachedStrings[4099] ?? DecodeAndCache(4099, 141320, 156);
		}
		public static string GetString4100() {
			return CachedStrings[4100] ?? DecodeAndCache(4100, 141476, 38);
		}
		public static string GetString4101() {
			// Slice 4101 runs from 141514 for 264 and ends at 141778, where 4102 starts. No two
			// accessors overlap, because each start is the end of the slice before it.
			return CachedStrings[4101] ?? DecodeAndCache(4101, 141514, 264);
		}
		public static string GetString4102() {
			return CachedStrings[4102] ?? DecodeAndCache(4102, 141778, 33);
		}
		public static string GetString4103() {
			return CachedStrings[4103] ?? DecodeAndCache(4103, 141811, 32);
		}
		public static string GetString4104() {
			return CachedStrings[4104] ?? DecodeAndCache(4104, 141843, 29);
		}
		public static string GetString4105() {
			return CachedStrings[4105] ?? DecodeAndCache(4105, 141872, 59);
		}
		public static string GetString4106() {
			// Length 3 again, so 141931 + 3 = 141934 is the start of GetString4107.
			return CachedStrings[4106] ?? DecodeAndCache(4106, 141931, 3);
		}
		public static string GetString4107() {
			return CachedStrings[4107] ?? DecodeAndCache(4107, 141934, 33);
		}
		public static string GetString4108() {
			return CachedStrings[4108] ?? DecodeAndCache(4108, 141967, 27);
		}
		public static string GetString4109() {
			// 141994 + 99 = 142093, where GetString4110 begins.
			return CachedStrings[4109] ?? DecodeAndCache(4109, 141994, 99);
		}
		public static string GetString4110() {
			return CachedStrings[4110] ?? DecodeAndCache(4110, 142093, 30);
		}
		public static string GetString4111() {
			return CachedStrings[4111] ?? DecodeAndCache(4111, 142123, 27);
		}
		public static string GetString4112() {
			return CachedStrings[4112] ?? DecodeAndCache(4112, 142150, 36);
		}
		public static string GetString4113() {
			return CachedStrings[4113] ?? DecodeAndCache(4113, 142186, 26);
		}
		public static string GetString4114() {
			// 142212 + 117 = 142329, the start of 4115.
			return CachedStrings[4114] ?? DecodeAndCache(4114, 142212, 117);
		}
		public static string GetString4115() {
			return CachedStrings[4115] ?? DecodeAndCache(4115, 142329, 26);
		}
		public static string GetString4116() {
			return CachedStrings[4116] ?? DecodeAndCache(4116, 142355, 111);
		}
		public static string GetString4117() {
			return CachedStrings[4117] ?? DecodeAndCache(4117, 142466, 32);
		}
		public static string GetString4118() {
			// 142498 + 130 = 142628 gives the next start, used by GetString4119.
			return CachedStrings[4118] ?? DecodeAndCache(4118, 142498, 130);
		}
		public static string GetString4119() {
			return CachedStrings[4119] ?? DecodeAndCache(4119, 142628, 23);
		}
		public static string GetString4120() {
			// 142651 + 232 = 142883. The length-9 slice of 4121 starts there.
			return CachedStrings[4120] ?? DecodeAndCache(4120, 142651, 232);
		}
		public static string GetString4121() {
			return CachedStrings[4121] ?? DecodeAndCache(4121, 142883, 9);
		}
		public static string GetString4122() {
			// Length 4 advances the start from 142892 to 142896 for GetString4123.
			return CachedStrings[4122] ?? DecodeAndCache(4122, 142892, 4);
		}
		public static string GetString4123() {
			return CachedStrings[4123] ?? DecodeAndCache(4123, 142896, 27);
		}
		public static string GetString4124() {
			// 142923 + 139 = 143062, where the short length-5 slice of 4125 begins.
			return CachedStrings[4124] ?? DecodeAndCache(4124, 142923, 139);
		}
		public static string GetString4125() {
			return CachedStrings[4125] ?? DecodeAndCache(4125, 143062, 5);
		}
		public static string GetString4126() {
			return CachedStrings[4126] ?? DecodeAndCache(4126, 143067, 31);
		}
		public static string GetString4127() {
			// 143098 + 170 = 143268, the start of GetString4128.
			return CachedStrings[4127] ?? DecodeAndCache(4127, 143098, 170);
		}
		public static string GetString4128() {
			return CachedStrings[4128] ?? DecodeAndCache(4128, 143268, 32);
		}
		public static string GetString4129() {
			return CachedStrings[4129] ?? DecodeAndCache(4129, 143300, 89);
		}
		public static string GetString4130() {
			return CachedStrings[4130] ?? DecodeAndCache(4130, 143389, 9);
		}
		public static string GetString4131() {
			return CachedStrings[4131] ?? DecodeAndCache(4131, 143398, 29);
		}
		public static string GetString4132() {
			return CachedStrings[4132] ?? DecodeAndCache(4132, 143427, 83);
		}
		public static string GetString4133() {
			return CachedStrings[4133] ?? DecodeAndCache(4133, 143510, 27);
		}
		public static string GetString4134() {
			return CachedStrings[4134] ?? DecodeAndCache(4134, 143537, 41);
		}
		public static string GetString4135() {
			return CachedStrings[4135] ?? DecodeAndCache(4135, 143578, 24);
		}
		public static string GetString4136() {
			return CachedStrings[4136] ?? DecodeAndCache(4136, 143602, 34);
		}
		public static string GetString4137() {
			// 143636 + 158 = 143794. The two length-5 slices that follow start there and at
			// 143799.
			return CachedStrings[4137] ?? DecodeAndCache(4137, 143636, 158);
		}
		public static string GetString4138() {
			// 4138 and 4139 have equal lengths but separate cache entries and offsets. Each is
			// decoded on its own first call, and calling one never fills the other's entry.
			return CachedStrings[4138] ?? DecodeAndCache(4138, 143794, 5);
		}
		public static string GetString4139() {
			return CachedStrings[4139] ?? DecodeAndCache(4139, 143799, 5);
		}
		public static string GetString4140() {
			return CachedStrings[4140] ?? DecodeAndCache(4140, 143804, 32);
		}
		public static string GetString4141() {
			return CachedStrings[4141] ?? DecodeAndCache(4141, 143836, 13);
		}
		public static string GetString4142() {
			return CachedStrings[4142] ?? DecodeAndCache(4142, 143849, 5);
		}
		public static string GetString4143() {
			return CachedStrings[4143] ?? DecodeAndCache(4143, 143854, 15);
		}
		public static string GetString4144() {
			return CachedStrings[4144] ?? DecodeAndCache(4144, 143869, 32);
		}
		public static string GetString4145() {
			// 143901 + 148 = 144049, where GetString4146 starts.
			return CachedStrings[4145] ?? DecodeAndCache(4145, 143901, 148);
		}
		public static string GetString4146() {
			return CachedStrings[4146] ?? DecodeAndCache(4146, 144049, 27);
		}
		public static string GetString4147() {
			// 144076 + 128 = 144204 gives the start of 4148.
			return CachedStrings[4147] ?? DecodeAndCache(4147, 144076, 128);
		}
		public static string GetString4148() {
			return CachedStrings[4148] ?? DecodeAndCache(4148, 144204, 25);
		}
		public static string GetString4149() {
			return CachedStrings[4149] ?? DecodeAndCache(4149, 144229, 57);
		}
		public static string GetString4150() {
			return CachedStrings[4150] ?? DecodeAndCache(4150, 144286, 33);
		}
		public static string GetString4151() {
			// 144319 + 263 = 144582, the start of GetString4152.
			return CachedStrings[4151] ?? DecodeAndCache(4151, 144319, 263);
		}
		public static string GetString4152() {
			return CachedStrings[4152] ?? DecodeAndCache(4152, 144582, 28);
		}
		public static string GetString4153() {
			return CachedStrings[4153] ?? DecodeAndCache(4153, 144610, 64);
		}
		public static string GetString4154() {
			return CachedStrings[4154] ?? DecodeAndCache(4154, 144674, 27);
		}
		public static string GetString4155() {
			return CachedStrings[4155] ?? DecodeAndCache(4155, 144701, 62);
		}
		public static string GetString4156() {
			return CachedStrings[4156] ?? DecodeAndCache(4156, 144763, 24);
		}
		public static string GetString4157() {
			return CachedStrings[4157] ?? DecodeAndCache(4157, 144787, 39);
		}
		public static string GetString4158() {
			return CachedStrings[4158] ?? DecodeAndCache(4158, 144826, 17);
		}
		public static string GetString4159() {
			return CachedStrings[4159] ?? DecodeAndCache(4159, 144843, 7);
		}
		public static string GetString4160() {
			return CachedStrings[4160] ?? DecodeAndCache(4160, 144850, 34);
		}
		public static string GetString4161() {
			// 144884 + 132 = 145016 is where 4162 begins.
			return CachedStrings[4161] ?? DecodeAndCache(4161, 144884, 132);
		}
		public static string GetString4162() {
			return CachedStrings[4162] ?? DecodeAndCache(4162, 145016, 28);
		}
		public static string GetString4163() {
			return CachedStrings[4163] ?? DecodeAndCache(4163, 145044, 142);
		}
		public static string GetString4164() {
			return CachedStrings[4164] ?? DecodeAndCache(4164, 145186, 31);
		}
		public static string GetString4165() {
			return CachedStrings[4165] ?? DecodeAndCache(4165, 145217, 40);
		}
		public static string GetString4166() {
			// 145257 + 199 = 145456, the start of GetString4167.
			return CachedStrings[4166] ?? DecodeAndCache(4166, 145257, 199);
		}
		public static string GetString4167() {
			return CachedStrings[4167] ?? DecodeAndCache(4167, 145456, 20);
		}
		public static string GetString4168() {
			return CachedStrings[4168] ?? DecodeAndCache(4168, 145476, 24);
		}
		public static string GetString4169() {
			return CachedStrings[4169] ?? DecodeAndCache(4169, 145500, 50);
		}
		public static string GetString4170() {
			return CachedStrings[4170] ?? DecodeAndCache(4170, 145550, 34);
		}
		public static string GetString4171() {
			return CachedStrings[4171] ?? DecodeAndCache(4171, 145584, 153);
		}
		public static string GetString4172() {
			return CachedStrings[4172] ?? DecodeAndCache(4172, 145737, 28);
		}
		public static string GetString4173() {
			// 145765 + 200 = 145965, where 4174 starts.
			return CachedStrings[4173] ?? DecodeAndCache(4173, 145765, 200);
		}
		public static string GetString4174() {
			return CachedStrings[4174] ?? DecodeAndCache(4174, 145965, 27);
		}
		public static string GetString4175() {
			return CachedStrings[4175] ?? DecodeAndCache(4175, 145992, 24);
		}
		public static string GetString4176() {
			return CachedStrings[4176] ?? DecodeAndCache(4176, 146016, 21);
		}
		public static string GetString4177() {
			return CachedStrings[4177] ?? DecodeAndCache(4177, 146037, 5);
		}
		public static string GetString4178() {
			return CachedStrings[4178] ?? DecodeAndCache(4178, 146042, 29);
		}
		public static string GetString4179() {
			// 146071 + 210 = 146281, the start of GetString4180.
			return CachedStrings[4179] ?? DecodeAndCache(4179, 146071, 210);
		}
		public static string GetString4180() {
			return CachedStrings[4180] ?? DecodeAndCache(4180, 146281, 32);
		}
		public static string GetString4181() {
			return CachedStrings[4181] ?? DecodeAndCache(4181, 146313, 31);
		}
		public static string GetString4182() {
			return CachedStrings[4182] ?? DecodeAndCache(4182, 146344, 60);
		}
		public static string GetString4183() {
			return CachedStrings[4183] ?? DecodeAndCache(4183, 146404, 63);
		}
		public static string GetString4184() {
			return CachedStrings[4184] ?? DecodeAndCache(4184, 146467, 65);
		}
		public static string GetString4185() {
			return CachedStrings[4185] ?? DecodeAndCache(4185, 146532, 18);
		}
		public static string GetString4186() {
			return CachedStrings[4186] ?? DecodeAndCache(4186, 146550, 35);
		}
		public static string GetString4187() {
			return CachedStrings[4187] ?? DecodeAndCache(4187, 146585, 132);
		}
		public static string GetString4188() {
			return CachedStrings[4188] ?? DecodeAndCache(4188, 146717, 31);
		}
		public static string GetString4189() {
			// 146748 + 124 = 146872 gives the start of 4190.
			return CachedStrings[4189] ?? DecodeAndCache(4189, 146748, 124);
		}
		public static string GetString4190() {
			return CachedStrings[4190] ?? DecodeAndCache(4190, 146872, 30);
		}
		public static string GetString4191() {
			return CachedStrings[4191] ?? DecodeAndCache(4191, 146902, 68);
		}
		public static string GetString4192() {
			return CachedStrings[4192] ?? DecodeAndCache(4192, 146970, 33);
		}
		public static string GetString4193() {
			return CachedStrings[4193] ?? DecodeAndCache(4193, 147003, 73);
		}
		public static string GetString4194() {
			return CachedStrings[4194] ?? DecodeAndCache(4194, 147076, 36);
		}
		public static string GetString4195() {
			// 147112 + 269 = 147381, where GetString4196 begins.
			return CachedStrings[4195] ?? DecodeAndCache(4195, 147112, 269);
		}
		public static string GetString4196() {
			return CachedStrings[4196] ?? DecodeAndCache(4196, 147381, 31);
		}
		public static string GetString4197() {
			return CachedStrings[4197] ?? DecodeAndCache(4197, 147412, 30);
		}
		public static string GetString4198() {
			return CachedStrings[4198] ?? DecodeAndCache(4198, 147442, 31);
		}
		/// <summary>
		/// Each text has its own method, so a caller that works out a text number at run time
		/// cannot use this accessor. It must name GetString4199 directly.
		/// </summary>
		public static string GetString4199() {
			// 147473 + 106 = 147579, the start of 4200.
			return CachedStrings[4199] ?? DecodeAndCache(4199, 147473, 106);
		}
		public static string GetString4200() {
			return CachedStrings[4200] ?? DecodeAndCache(4200, 147579, 28);
		}
		public static string GetString4201() {
			return CachedStrings[4201] ?? DecodeAndCache(4201, 147607, 78);
		}
		public static string GetString4202() {
			return CachedStrings[4202] ?? DecodeAndCache(4202, 147685, 8);
		}
		public static string GetString4203() {
			return CachedStrings[4203] ?? DecodeAndCache(4203, 147693, 25);
		}
		public static string GetString4204() {
			return CachedStrings[4204] ?? DecodeAndCache(4204, 147718, 67);
		}
		public static string GetString4205() {
			return CachedStrings[4205] ?? DecodeAndCache(4205, 147785, 36);
		}
		public static string GetString4206() {
			return CachedStrings[4206] ?? DecodeAndCache(4206, 147821, 39);
		}
		public static string GetString4207() {
			return CachedStrings[4207] ?? DecodeAndCache(4207, 147860, 33);
		}
		public static string GetString4208() {
			return CachedStrings[4208] ?? DecodeAndCache(4208, 147893, 33);
		}
		public static string GetString4209() {
			return CachedStrings[4209] ?? DecodeAndCache(4209, 147926, 43);
		}
		public static string GetString4210() {
			// A short run: 147969 + 7 = 147976 for 4211, then + 8 = 147984 for 4212, then + 3 =
			// 147987 for 4213.
			return CachedStrings[4210] ?? DecodeAndCache(4210, 147969, 7);
		}
		public static string GetString4211() {
			return CachedStrings[4211] ?? DecodeAndCache(4211, 147976, 8);
		}
		public static string GetString4212() {
			return CachedStrings[4212] ?? DecodeAndCache(4212, 147984, 3);
		}
		public static string GetString4213() {
			return CachedStrings[4213] ?? DecodeAndCache(4213, 147987, 12);
		}
		public static string GetString4214() {
			return CachedStrings[4214] ?? DecodeAndCache(4214, 147999, 4);
		}
		public static string GetString4215() {
			return CachedStrings[4215] ?? DecodeAndCache(4215, 148003, 5);
		}
		public static string GetString4216() {
			return CachedStrings[4216] ?? DecodeAndCache(4216, 148008, 17);
		}
		public static string GetString4217() {
			return CachedStrings[4217] ?? DecodeAndCache(4217, 148025, 22);
		}
		public static string GetString4218() {
			return CachedStrings[4218] ?? DecodeAndCache(4218, 148047, 20);
		}
		public static string GetString4219() {
			return CachedStrings[4219] ?? DecodeAndCache(4219, 148067, 16);
		}
		public static string GetString4220() {
			return CachedStrings[4220] ?? DecodeAndCache(4220, 148083, 15);
		}
		public static string GetString4221() {
			return CachedStrings[4221] ?? DecodeAndCache(4221, 148098, 26);
		}
		public static string GetString4222() {
			return CachedStrings[4222] ?? DecodeAndCache(4222, 148124, 25);
		}
		public static string GetString4223() {
			return CachedStrings[4223] ?? DecodeAndCache(4223, 148149, 26);
		}
		public static string GetString4224() {
			return CachedStrings[4224] ?? DecodeAndCache(4224, 148175, 25);
		}
		public static string GetString4225() {
			return CachedStrings[4225] ?? DecodeAndCache(4225, 148200, 17);
		}
		public static string GetString4226() {
			return CachedStrings[4226] ?? DecodeAndCache(4226, 148217, 5);
		}
		public static string GetString4227() {
			return CachedStrings[4227] ?? DecodeAndCache(4227, 148222, 6);
		}
		public static string GetString4228() {
			return CachedStrings[4228] ?? DecodeAndCache(4228, 148228, 23);
		}
		public static string GetString4229() {
			return CachedStrings[4229] ?? DecodeAndCache(4229, 148251, 22);
		}
		public static string GetString4230() {
			return CachedStrings[4230] ?? DecodeAndCache(4230, 148273, 28);
		}
		public static string GetString4231() {
			return CachedStrings[4231] ?? DecodeAndCache(4231, 148301, 27);
		}
		public static string GetString4232() {
			return CachedStrings[4232] ?? DecodeAndCache(4232, 148328, 27);
		}
		public static string GetString4233() {
			return CachedStrings[4233] ?? DecodeAndCache(4233, 148355, 29);
		}
		public static string GetString4234() {
			// 148384 + 30 = 148414. From about 4200 onward most slices stay under 40 long.
			return CachedStrings[4234] ?? DecodeAndCache(4234, 148384, 30);
		}
		public static string GetString4235() {
			return CachedStrings[4235] ?? DecodeAndCache(4235, 148414, 14);
		}
		public static string GetString4236() {
			return CachedStrings[4236] ?? DecodeAndCache(4236, 148428, 25);
		}
		public static string GetString4237() {
			return CachedStrings[4237] ?? DecodeAndCache(4237, 148453, 22);
		}
		public static string GetString4238() {
			return CachedStrings[4238] ?? DecodeAndCache(4238, 148475, 13);
		}
		public static string GetString4239() {
			return CachedStrings[4239] ?? DecodeAndCache(4239, 148488, 18);
		}
		public static string GetString4240() {
			return CachedStrings[4240] ?? DecodeAndCache(4240, 148506, 24);
		}
		public static string GetString4241() {
			return CachedStrings[4241] ?? DecodeAndCache(4241, 148530, 23);
		}
		public static string GetString4242() {
			return CachedStrings[4242] ?? DecodeAndCache(4242, 148553, 17);
		}
		public static string GetString4243() {
			return CachedStrings[4243] ?? DecodeAndCache(4243, 148570, 15);
		}
		public static string GetString4244() {
			return CachedStrings[4244] ?? DecodeAndCache(4244, 148585, 21);
		}
		public static string GetString4245() {
			return CachedStrings[4245] ?? DecodeAndCache(4245, 148606, 20);
		}
		public static string GetString4246() {
			return CachedStrings[4246] ?? DecodeAndCache(4246, 148626, 25);
		}
		public static string GetString4247() {
			return CachedStrings[4247] ?? DecodeAndCache(4247, 148651, 24);
		}
		public static string GetString4248() {
			return CachedStrings[4248] ?? DecodeAndCache(4248, 148675, 33);
		}
		public static string GetString4249() {
			return CachedStrings[4249] ?? DecodeAndCache(4249, 148708, 32);
		}
		public static string GetString4250() {
			return CachedStrings[4250] ?? DecodeAndCache(4250, 148740, 14);
		}
		public static string GetString4251() {
			return CachedStrings[4251] ?? DecodeAndCache(4251, 148754, 15);
		}
		public static string GetString4252() {
			return CachedStrings[4252] ?? DecodeAndCache(4252, 148769, 21);
		}
		public static string GetString4253() {
			return CachedStrings[4253] ?? DecodeAndCache(4253, 148790, 22);
		}
		public static string GetString4254() {
			return CachedStrings[4254] ?? DecodeAndCache(4254, 148812, 38);
		}
		public static string GetString4255() {
			return CachedStrings[4255] ?? DecodeAndCache(4255, 148850, 24);
		}
		public static string GetString4256() {
			// 148874 + 10 = 148884 for 4257, then + 11 = 148895 for 4258, whose length 10 ends at
			// 148905.
			return CachedStrings[4256] ?? DecodeAndCache(4256, 148874, 10);
		}
		public static string GetString4257() {
			return CachedStrings[4257] ?? DecodeAndCache(4257, 148884, 11);
		}
		public static string GetString4258() {
			return CachedStrings[4258] ?? DecodeAndCache(4258, 148895, 10);
		}
		public static string GetString4259() {
			return CachedStrings[4259] ?? DecodeAndCache(4259, 148905, 12);
		}
		public static string GetString4260() {
			return CachedStrings[4260] ?? DecodeAndCache(4260, 148917, 21);
		}
		public static string GetString4261() {
			return CachedStrings[4261] ?? DecodeAndCache(4261, 148938, 9);
		}
		public static string GetString4262() {
			return CachedStrings[4262] ?? DecodeAndCache(4262, 148947, 19);
		}
		public static string GetString4263() {
			return CachedStrings[4263] ?? DecodeAndCache(4263, 148966, 21);
		}
		public static string GetString4264() {
			return CachedStrings[4264] ?? DecodeAndCache(4264, 148987, 15);
		}
		public static string GetString4265() {
			return CachedStrings[4265] ?? DecodeAndCache(4265, 149002, 23);
		}
		public static string GetString4266() {
			return CachedStrings[4266] ?? DecodeAndCache(4266, 149025, 18);
		}
		public static string GetString4267() {
			return CachedStrings[4267] ?? DecodeAndCache(4267, 149043, 11);
		}
		public static string GetString4268() {
			return CachedStrings[4268] ?? DecodeAndCache(4268, 149054, 21);
		}
		public static string GetString4269() {
			return CachedStrings[4269] ?? DecodeAndCache(4269, 149075, 18);
		}
		public static string GetString4270() {
			return CachedStrings[4270] ?? DecodeAndCache(4270, 149093, 19);
		}
		public static string GetString4271() {
			return CachedStrings[4271] ?? DecodeAndCache(4271, 149112, 18);
		}
		public static string GetString4272() {
			return CachedStrings[4272] ?? DecodeAndCache(4272, 149130, 18);
		}
		public static string GetString4273() {
			return CachedStrings[4273] ?? DecodeAndCache(4273, 149148, 13);
		}
		public static string GetString4274() {
			return CachedStrings[4274] ?? DecodeAndCache(4274, 149161, 18);
		}
		public static string GetString4275() {
			return CachedStrings[4275] ?? DecodeAndCache(4275, 149179, 33);
		}
		public static string GetString4276() {
			return CachedStrings[4276] ?? DecodeAndCache(4276, 149212, 14);
		}
		public static string GetString4277() {
			return CachedStrings[4277] ?? DecodeAndCache(4277, 149226, 18);
		}
		public static string GetString4278() {
			return CachedStrings[4278] ?? DecodeAndCache(4278, 149244, 23);
		}
		public static string GetString4279() {
			return CachedStrings[4279] ?? DecodeAndCache(4279, 149267, 14);
		}
		public static string GetString4280() {
			return CachedStrings[4280] ?? DecodeAndCache(4280, 149281, 8);
		}
		public static string GetString4281() {
			return CachedStrings[4281] ?? DecodeAndCache(4281, 149289, 18);
		}
		public static string GetString4282() {
			return CachedStrings[4282] ?? DecodeAndCache(4282, 149307, 20);
		}
		public static string GetString4283() {
			return CachedStrings[4283] ?? DecodeAndCache(4283, 149327, 11);
		}
		public static string GetString4284() {
			return CachedStrings[4284] ?? DecodeAndCache(4284, 149338, 13);
		}
		public static string GetString4285() {
			return CachedStrings[4285] ?? DecodeAndCache(4285, 149351, 15);
		}
		public static string GetString4286() {
			return CachedStrings[4286] ?? DecodeAndCache(4286, 149366, 9);
		}
		public static string GetString4287() {
			return CachedStrings[4287] ?? DecodeAndCache(4287, 149375, 18);
		}
		public static string GetString4288() {
			return CachedStrings[4288] ?? DecodeAndCache(4288, 149393, 15);
		}
		public static string GetString4289() {
			return CachedStrings[4289] ?? DecodeAndCache(4289, 149408, 21);
		}
		public static string GetString4290() {
			return CachedStrings[4290] ?? DecodeAndCache(4290, 149429, 8);
		}
		public static string GetString4291() {
			return CachedStrings[4291] ?? DecodeAndCache(4291, 149437, 16);
		}
		public static string GetString4292() {
			return CachedStrings[4292] ?? DecodeAndCache(4292, 149453, 12);
		}
		public static string GetString4293() {
			return CachedStrings[4293] ?? DecodeAndCache(4293, 149465, 16);
		}
		public static string GetString4294() {
			return CachedStrings[4294] ?? DecodeAndCache(4294, 149481, 12);
		}
		public static string GetString4295() {
			return CachedStrings[4295] ?? DecodeAndCache(4295, 149493, 20);
		}
		public static string GetString4296() {
			return CachedStrings[4296] ?? DecodeAndCache(4296, 149513, 14);
		}
		public static string GetString4297() {
			// Length 5 moves the start from 149527 to 149532 for GetString4298.
			return CachedStrings[4297] ?? DecodeAndCache(4297, 149527, 5);
		}
		public static string GetString4298() {
			return CachedStrings[4298] ?? DecodeAndCache(4298, 149532, 9);
		}
		public static string GetString4299() {
			return CachedStrings[4299] ?? DecodeAndCache(4299, 149541, 9);
		}
		public static string GetString4300() {
			return CachedStrings[4300] ?? DecodeAndCache(4300, 149550, 16);
		}
		public static string GetString4301() {
			return CachedStrings[4301] ?? DecodeAndCache(4301, 149566, 10);
		}
		public static string GetString4302() {
			return CachedStrings[4302] ?? DecodeAndCache(4302, 149576, 17);
		}
		public static string GetString4303() {
			return CachedStrings[4303] ?? DecodeAndCache(4303, 149593, 9);
		}
		public static string GetString4304() {
			return CachedStrings[4304] ?? DecodeAndCache(4304, 149602, 10);
		}
		public static string GetString4305() {
			return CachedStrings[4305] ?? DecodeAndCache(4305, 149612, 9);
		}
		public static string GetString4306() {
			return CachedStrings[4306] ?? DecodeAndCache(4306, 149621, 10);
		}
		public static string GetString4307() {
			// 149631 + 4 = 149635 for 4308, whose length 3 ends at 149638.
			return CachedStrings[4307] ?? DecodeAndCache(4307, 149631, 4);
		}
		public static string GetString4308() {
			return CachedStrings[4308] ?? DecodeAndCache(4308, 149635, 3);
		}
		public static string GetString4309() {
			return CachedStrings[4309] ?? DecodeAndCache(4309, 149638, 20);
		}
		public static string GetString4310() {
			return CachedStrings[4310] ?? DecodeAndCache(4310, 149658, 43);
		}
		public static string GetString4311() {
			return CachedStrings[4311] ?? DecodeAndCache(4311, 149701, 4);
		}
		public static string GetString4312() {
			return CachedStrings[4312] ?? DecodeAndCache(4312, 149705, 10);
		}
		public static string GetString4313() {
			return CachedStrings[4313] ?? DecodeAndCache(4313, 149715, 43);
		}
		public static string GetString4314() {
			return CachedStrings[4314] ?? DecodeAndCache(4314, 149758, 51);
		}
		public static string GetString4315() {
			// 149809 + 86 = 149895, where the length-4 slice of 4316 starts.
			return CachedStrings[4315] ?? DecodeAndCache(4315, 149809, 86);
		}
		public static string GetString4316() {
			return CachedStrings[4316] ?? DecodeAndCache(4316, 149895, 4);
		}
		public static string GetString4317() {
			return CachedStrings[4317] ?? DecodeAndCache(4317, 149899, 20);
		}
		public static string GetString4318() {
			return CachedStrings[4318] ?? DecodeAndCache(4318, 149919, 5);
		}
		/// <summary>
		/// Repeated calls are cheap only once the entry is non-null. Until then, each call to this
		/// accessor goes through DecodeAndCache again.
		/// </summary>
		public static string GetString4319() {
			// Length 2 is the smallest in the range. 149924 + 2 = 149926 is the start of
			// GetString4320.
			return CachedStrings[4319] ?? DecodeAndCache(4319, 149924, 2);
		}
		public static string GetString4320() {
			return CachedStrings[4320] ?? DecodeAndCache(4320, 149926, 9);
		}
		public static string GetString4321() {
			return CachedStrings[4321] ?? DecodeAndCache(4321, 149935, 10);
		}
		public static string GetString4322() {
			return CachedStrings[4322] ?? DecodeAndCache(4322, 149945, 4);
		}
		public static string GetString4323() {
			return CachedStrings[4323] ?? DecodeAndCache(4323, 149949, 3);
		}
		public static string GetString4324() {
			return CachedStrings[4324] ?? DecodeAndCache(4324, 149952, 27);
		}
		public static string GetString4325() {
			return CachedStrings[4325] ?? DecodeAndCache(4325, 149979, 15);
		}
		public static string GetString4326() {
			return CachedStrings[4326] ?? DecodeAndCache(4326, 149994, 3);
		}
		public static string GetString4327() {
			return CachedStrings[4327] ?? DecodeAndCache(4327, 149997, 6);
		}
		public static string GetString4328() {
			return CachedStrings[4328] ?? DecodeAndCache(4328, 150003, 14);
		}
		public static string GetString4329() {
			return CachedStrings[4329] ?? DecodeAndCache(4329, 150017, 16);
		}
		public static string GetString4330() {
			return CachedStrings[4330] ?? DecodeAndCache(4330, 150033, 14);
		}
		public static string GetString4331() {
			return CachedStrings[4331] ?? DecodeAndCache(4331, 150047, 17);
		}
		public static string GetString4332() {
			return CachedStrings[4332] ?? DecodeAndCache(4332, 150064, 8);
		}
		public static string GetString4333() {
			return CachedStrings[4333] ?? DecodeAndCache(4333, 150072, 11);
		}
		public static string GetString4334() {
			return CachedStrings[4334] ?? DecodeAndCache(4334, 150083, 14);
		}
		public static string GetString4335() {
			return CachedStrings[4335] ?? DecodeAndCache(4335, 150097, 11);
		}
		public static string GetString4336() {
			return CachedStrings[4336] ?? DecodeAndCache(4336, 150108, 5);
		}
		public static string GetString4337() {
			return CachedStrings[4337] ?? DecodeAndCache(4337, 150113, 5);
		}
		public static string GetString4338() {
			return CachedStrings[4338] ?? DecodeAndCache(4338, 150118, 10);
		}
		public static string GetString4339() {
			// 150128 + 46 = 150174, the start of a length-3 slice that ends at 150177.
			return CachedStrings[4339] ?? DecodeAndCache(4339, 150128, 46);
		}
		public static string GetString4340() {
			return CachedStrings[4340] ?? DecodeAndCache(4340, 150174, 3);
		}
		public static string GetString4341() {
			return CachedStrings[4341] ?? DecodeAndCache(4341, 150177, 20);
		}
		public static string GetString4342() {
			return CachedStrings[4342] ?? DecodeAndCache(4342, 150197, 20);
		}
		public static string GetString4343() {
			return CachedStrings[4343] ?? DecodeAndCache(4343, 150217, 15);
		}
		public static string GetString4344() {
			return CachedStrings[4344] ?? DecodeAndCache(4344, 150232, 11);
		}
		public static string GetString4345() {
			return CachedStrings[4345] ?? DecodeAndCache(4345, 150243, 26);
		}
		public static string GetString4346() {
			return CachedStrings[4346] ?? DecodeAndCache(4346, 150269, 11);
		}
		public static string GetString4347() {
			return CachedStrings[4347] ?? DecodeAndCache(4347, 150280, 18);
		}
		public static string GetString4348() {
			return CachedStrings[4348] ?? DecodeAndCache(4348, 150298, 16);
		}
		public static string GetString4349() {
			return CachedStrings[4349] ?? DecodeAndCache(4349, 150314, 19);
		}
		public static string GetString4350() {
			return CachedStrings[4350] ?? DecodeAndCache(4350, 150333, 15);
		}
		public static string GetString4351() {
			return CachedStrings[4351] ?? DecodeAndCache(4351, 150348, 14);
		}
		public static string GetString4352() {
			return CachedStrings[4352] ?? DecodeAndCache(4352, 150362, 18);
		}
		public static string GetString4353() {
			return CachedStrings[4353] ?? DecodeAndCache(4353, 150380, 15);
		}
		public static string GetString4354() {
			return CachedStrings[4354] ?? DecodeAndCache(4354, 150395, 20);
		}
		public static string GetString4355() {
			return CachedStrings[4355] ?? DecodeAndCache(4355, 150415, 11);
		}
		public static string GetString4356() {
			return CachedStrings[4356] ?? DecodeAndCache(4356, 150426, 7);
		}
		public static string GetString4357() {
			return CachedStrings[4357] ?? DecodeAndCache(4357, 150433, 10);
		}
		public static string GetString4358() {
			return CachedStrings[4358] ?? DecodeAndCache(4358, 150443, 19);
		}
		public static string GetString4359() {
			return CachedStrings[4359] ?? DecodeAndCache(4359, 150462, 21);
		}
		public static string GetString4360() {
			return CachedStrings[4360] ?? DecodeAndCache(4360, 150483, 28);
		}
		public static string GetString4361() {
			return CachedStrings[4361] ?? DecodeAndCache(4361, 150511, 18);
		}
		public static string GetString4362() {
			// Another length-2 slice, from 150529 to 150531. The lengths repeat freely here, and
			// each text keeps its own offset.
			return CachedStrings[4362] ?? DecodeAndCache(4362, 150529, 2);
		}
		public static string GetString4363() {
			return CachedStrings[4363] ?? DecodeAndCache(4363, 150531, 16);
		}
		public static string GetString4364() {
			return CachedStrings[4364] ?? DecodeAndCache(4364, 150547, 6);
		}
		public static string GetString4365() {
			return CachedStrings[4365] ?? DecodeAndCache(4365, 150553, 15);
		}
		public static string GetString4366() {
			// 150568 + 2 = 150570, where GetString4367 starts.
			return CachedStrings[4366] ?? DecodeAndCache(4366, 150568, 2);
		}
		public static string GetString4367() {
			return CachedStrings[4367] ?? DecodeAndCache(4367, 150570, 4);
		}
		public static string GetString4368() {
			return CachedStrings[4368] ?? DecodeAndCache(4368, 150574, 11);
		}
		public static string GetString4369() {
			return CachedStrings[4369] ?? DecodeAndCache(4369, 150585, 2);
		}
		public static string GetString4370() {
			return CachedStrings[4370] ?? DecodeAndCache(4370, 150587, 16);
		}
		public static string GetString4371() {
			return CachedStrings[4371] ?? DecodeAndCache(4371, 150603, 16);
		}
		public static string GetString4372() {
			return CachedStrings[4372] ?? DecodeAndCache(4372, 150619, 10);
		}
		public static string GetString4373() {
			// Three tiny slices in a row: 150629 + 3 = 150632 for 4374, then + 3 = 150635 for
			// 4375, then + 2 = 150637 for 4376.
			return CachedStrings[4373] ?? DecodeAndCache(4373, 150629, 3);
		}
		public static string GetString4374() {
			return CachedStrings[4374] ?? DecodeAndCache(4374, 150632, 3);
		}
		public static string GetString4375() {
			return CachedStrings[4375] ?? DecodeAndCache(4375, 150635, 2);
		}
		public static string GetString4376() {
			return CachedStrings[4376] ?? DecodeAndCache(4376, 150637, 20);
		}
		public static string GetString4377() {
			return CachedStrings[4377] ?? DecodeAndCache(4377, 150657, 4);
		}
		public static string GetString4378() {
			return CachedStrings[4378] ?? DecodeAndCache(4378, 150661, 25);
		}
		public static string GetString4379() {
			return CachedStrings[4379] ?? DecodeAndCache(4379, 150686, 27);
		}
		public static string GetString4380() {
			return CachedStrings[4380] ?? DecodeAndCache(4380, 150713, 38);
		}
		public static string GetString4381() {
			return CachedStrings[4381] ?? DecodeAndCache(4381, 150751, 50);
		}
		public static string GetString4382() {
			return CachedStrings[4382] ?? DecodeAndCache(4382, 150801, 40);
		}
		public static string GetString4383() {
			return CachedStrings[4383] ?? DecodeAndCache(4383, 150841, 23);
		}
		public static string GetString4384() {
			return CachedStrings[4384] ?? DecodeAndCache(4384, 150864, 4);
		}
		public static string GetString4385() {
			// 150868 + 58 = 150926, the start of GetString4386.
			return CachedStrings[4385] ?? DecodeAndCache(4385, 150868, 58);
		}
		public static string GetString4386() {
			return CachedStrings[4386] ?? DecodeAndCache(4386, 150926, 27);
		}
		public static string GetString4387() {
			return CachedStrings[4387] ?? DecodeAndCache(4387, 150953, 37);
		}
		public static string GetString4388() {
			return CachedStrings[4388] ?? DecodeAndCache(4388, 150990, 36);
		}
		public static string GetString4389() {
			return CachedStrings[4389] ?? DecodeAndCache(4389, 151026, 33);
		}
		public static string GetString4390() {
			return CachedStrings[4390] ?? DecodeAndCache(4390, 151059, 64);
		}
		public static string GetString4391() {
			return CachedStrings[4391] ?? DecodeAndCache(4391, 151123, 61);
		}
		public static string GetString4392() {
			return CachedStrings[4392] ?? DecodeAndCache(4392, 151184, 74);
		}
		public static string GetString4393() {
			return CachedStrings[4393] ?? DecodeAndCache(4393, 151258, 75);
		}
		public static string GetString4394() {
			// 151333 + 193 = 151526, where the range's longest slice begins.
			return CachedStrings[4394] ?? DecodeAndCache(4394, 151333, 193);
		}
		public static string GetString4395() {
			// Length 329 is the largest in this range. 151526 + 329 = 151855 gives the start of
			// GetString4396.
			return CachedStrings[4395] ?? DecodeAndCache(4395, 151526, 329);
		}
		public static string GetString4396() {
			// Two length-17 slices in a row: 151855 for 4396 and 151872 for 4397, with 4398
			// starting at 151889.
			return CachedStrings[4396] ?? DecodeAndCache(4396, 151855, 17);
		}
		public static string GetString4397() {
			return CachedStrings[4397] ?? DecodeAndCache(4397, 151872, 17);
		}
		/// <summary>
		/// GetString4398 is the last accessor in the range, so any text numbered after it would
		/// start where this slice ends.
		/// </summary>
		public static string GetString4398() {
			// 151889 + 7 = 151896, the end of the whole range. In total 332 texts cover 12102
			// units, from 139794 to 151896.
			return CachedStrings[4398] ?? DecodeAndCache(4398, 151889, 7);
		}
	}
}
