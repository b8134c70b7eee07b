namespace DrameLio.Xyzabc
{
	/// <summary>
	/// Values of the rotary axes A, B and C.
	/// </summary>
	public readonly record struct Abc(double A, double B, double C);
}
