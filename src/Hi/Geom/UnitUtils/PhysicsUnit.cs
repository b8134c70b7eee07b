/*
 * Units of measure, each tied by StringValue to its display text. Several of these texts carry
 * HTML sup tags for exponents and the degree mark.
 */
using System;

namespace Hi.Geom.UnitUtils
{
	[Flags]
	public enum PhysicsUnit
	{
		/// <summary>
		/// None alone is 0 and carries a null string instead of display text.
		/// </summary>
		[StringValue(null)]
		None = 0,
		[StringValue("deg")]
		deg = 1,
		[StringValue("sec")]
		sec = 2,
		[StringValue("mm")]
		mm = 3,
		[StringValue("mm<sup>3</sup>")]
		CubicMm = 4,
		[StringValue("um")]
		Micrometre = 5,
		[StringValue("mm/s")]
		MmPerSecond = 6,
		[StringValue("mm/min")]
		mmdmin = 7,
		[StringValue("rpm")]
		rpm = 8,
		[StringValue("mm<sup>3</sup>/s")]
		CubicMmPerSecond = 9,
		[StringValue("g")]
		Gram = 10,
		[StringValue("mg")]
		mg = 11,
		[StringValue("N")]
		Newton = 12,
		[StringValue("Nm")]
		NewtonMetre = 13,
		[StringValue("MPa")]
		MPa = 14,
		[StringValue("J")]
		Joule = 15,
		[StringValue("kJ")]
		kJ = 16,
		[StringValue("kWh")]
		kWh = 17,
		[StringValue("watt")]
		watt = 18,
		[StringValue("kW")]
		kW = 19,
		[StringValue("<sup>o</sup>C")]
		DegreeCelsius = 20,
		[StringValue("<sup>o</sup>K")]
		Kelvin = 21,
		/// <summary>
		/// percent, ratio and both coefficient members share "%", so the display text alone does
		/// not tell which member produced it.
		/// </summary>
		[StringValue("%")]
		percent = 22,
		[StringValue("%")]
		ratio = 23,
		[StringValue("%")]
		multiplyingCoefficientIn1And0t = 24,
		[StringValue("%")]
		stressIntensityFactorAdditionalMultiplyingCoefficient = 25
	}
}
