namespace App.Motion
{
	internal enum ProfileCode
	{
		Option0 = 0,
		Option1 = 1,
		Option2 = 2,
		Option3 = 3,
		Option4 = 4,
		Option5 = 5,
		Option6 = 6,
		Option7 = 7,
		Option8 = 8,
		Option9 = 9,
		Option10 = 10,
		Option11 = 11,
		Option12 = 12,
		Option13 = 13,
		Option14 = 14,
		Option15 = 15,
		Option16 = 16,
		Option17 = 17,
		Option18 = 18,
		Option19 = 19,
		Option20 = 20,
		Option21 = 21,
		Option22 = 22,
		Option23 = 23,
		Option30 = 30,
		Option31 = 31,
		Option32 = 32,
		Option33 = 33,
		Option34 = 34,
		Option35 = 35,
		Option36 = 36,
		Option37 = 37,
		Option38 = 38
	}
}
