/*
 * Milling temperature helpers: pick a layer's material by depth, estimate a step count clamped to
 * between 1 and MaxStepCount, and convert hardness curves to and from XML elements.
 */
using System.Xml.Linq;
using System.Xml;

namespace Hi.Physics;

public static class MillingTemperatureUtil
{
	internal const int MaxStepCount = 1000;

	/// <summary>
	/// Layer lengths are summed until the running total exceeds the depth. With layers of 2 and 3
	/// mm, a depth of 2 is not below the first total of 2, so the second layer is returned. A depth
	/// past the end returns the last layer, and an empty list returns null.
	/// </summary>
	public static IStructureMaterial GetMaterial(this IGetThermalLayerList host, double depth_mm)
	{
		var list = host.GetThermalLayerList();
		double totalLength_mm = 0d;
		for (var i = 0; i < list.Count; i++)
		{
			totalLength_mm += list[i].Length_mm;
			if (totalLength_mm > depth_mm)
			{
				return list[i].Material;
			}
		}
		return list.LastOrDefault()?.Material;
	}


	/// <summary>
	/// 温度場の計算に用いる空間刻みの推定（見積もり）
	/// </summary>
	/// <param name="tooManyFlag">true：MaxStepCount を上限として求めたので空間刻みは粗くなっている</param>
	internal static int ComputeStepCount(
			double len,
			double len_max,
			double depth,
			out bool tooManyFlag)
	{
		// For example, len 10 and len_max 3 round to 3, while a zero depth or a result below 1
		// forces 1.
		var ret = (int)Math.Round(len / len_max);
		if (depth == 0 || ret < 1)
		{
			ret = 1;
		}
		tooManyFlag = ret > MaxStepCount;
		if (tooManyFlag) {
			ret = MaxStepCount;
		}

		return ret;
	}

	public static IEnumerable<XElement> ToXElements(this IEnumerable<TemperatureVsHardness> src
		)
	{
		// Temperature is stored as an attribute and hardness as the element text, which is the
		// layout the reader below parses back with XmlConvert.
		return src.Select(d =>
			new XElement(nameof(TemperatureVsHardness),
				new XAttribute(nameof(d.Temperature_K), d.Temperature_K),
				d.VickerHardness_Ndmm2)
			);
	}

	public static List<TemperatureVsHardness> GetTemperatureVsHardnessCurveByXElements(
			IEnumerable<XElement> temperatureVsHardnessXElements)
	{
		return [.. temperatureVsHardnessXElements.Select(
			d => new TemperatureVsHardness(
				XmlConvert.ToDouble(d.Attribute(nameof(TemperatureVsHardness.Temperature_K)).Value),
				XmlConvert.ToDouble(d.Value))
			)];
	}

	internal record MillingSnapshot(
		double StartValue,
		double EndValue,
		double StepValue,
		double LimitValue,
		List<double> FirstSeries,
		List<double> SecondSeries,
		List<double> ThirdSeries);

}
