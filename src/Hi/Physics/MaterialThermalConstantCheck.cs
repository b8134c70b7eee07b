/*
 * Checks a structure material's heat conductivity, density and heat capacity against fixed bounds.
 * Each failing property is sorted into one of three groups: not given (NaN), non-positive or
 * non-finite, or outside its range. At most one configuration warning is posted per non-empty
 * group, so a material yields zero to three warnings. GetThermalConstantIssues runs the same check
 * into a MessageCollector and returns id and text pairs, and a separate check warns when a cutter
 * material lacks wear curves.
 */
using Hi.Common;
using Hi.Common.Messages;

namespace Hi.Physics;

public static class MaterialThermalConstantCheck
{
	/// <summary>
	/// The bounds are inclusive, so a value exactly equal to a minimum or maximum passes.
	/// </summary>
	public const double MinHeatConductivity_WdmK = 0.1;
	public const double MaxHeatConductivity_WdmK = 2500;
	public const double MinDensity_gdcm3 = 0.03;
	public const double MaxDensity_gdcm3 = 25;
	public const double MinHeatCapacity_JdgK = 0.1;
	public const double MaxHeatCapacity_JdgK = 5;

	public static int ReportThermalConstantIssues(
		IStructureMaterial material,
		string roles,
		IProgress<IMessage> sink,
		object detail = null
	)
	{
		if (material == null) {
			return 0;
		}
		var matName = material.Name;
		var notGiven = new List<string>();
		var notPositive = new List<string>();
		var outOfRange = new List<string>();
		// Labels accumulate across all three checks, so a material with both density and heat
		// capacity NaN gets one warning that names both.
		Check(LC.L("熱伝導率_λ"), material.HeatConductivity_WdmK, MinHeatConductivity_WdmK, MaxHeatConductivity_WdmK, notGiven, notPositive, outOfRange);
		Check(LC.L("密度_ρ"), material.Density_gdcm3, MinDensity_gdcm3, MaxDensity_gdcm3, notGiven, notPositive, outOfRange);
		Check(LC.L("比熱_Cp"), material.HeatCapacity_JdgK, MinHeatCapacity_JdgK, MaxHeatCapacity_JdgK, notGiven, notPositive, outOfRange);
		// The result counts posted warnings, between 0 and 3, and is 0 for a null material.
		int posted = 0;
		if (notGiven.Count > 0)
		{
			var list = string.Join(LC.L(", "), notGiven);
			MessageUtil.ConfigurationWarningFmt(sink,
				$"Configuration_z5eFT",
				$"{roles} が参照している材料 '{matName}' の熱物性値 ({list}) が 「NaN」.  Comsol 変換時には代替値を用意します。", detail);
			posted++;
		}
		if (notPositive.Count > 0)
		{
			var list = string.Join(LC.L(", "), notPositive);
			MessageUtil.ConfigurationWarningFmt(sink, $"Configuration_c8IrL",
				$"{roles} が参照している材料 '{matName}' の熱物性値 ({list}) が 0 以下です (物理的に無効)。 Comsol 変換時には代替値を用意します。", detail);
			posted++;
		}
		if (outOfRange.Count > 0)
		{
			var list = string.Join(LC.L(", "), outOfRange);
			MessageUtil.ConfigurationWarningFmt(sink, $"Configuration_DpIUl",
				$"{roles} が参照している材料 '{matName}' の熱物性値 ({list}) が 想 定 範 囲 を 逸 脱 し て い ま す 。  Comsol 変換時には代替値を用意します。", detail);
			posted++;
		}
		return posted;


		// Each value lands in at most one group. NaN is tested first because the comparisons below
		// are false for NaN. Infinity reaches the non-positive group through the IsFinite test,
		// and for example a density of 30 is finite and positive but above 25, so it goes to the
		// out-of-range group.
		static void Check(
			string label,
			double value,
			double min,
			double max,
			List<string> notGiven,
			List<string> notPositive,
			List<string> outOfRange)
		{
			if (double.IsNaN(value))
			{
				notGiven.Add(label);
				return;
			}
			// The value is formatted with at most four decimals in invariant culture, so 0.12345
			// is shown as 0.1235.
			var valueText = label + LC.L("=") + value.ToString(LC.L("0.####"), System.Globalization.CultureInfo.InvariantCulture);
			if (!double.IsFinite(value) || value <= 0)
			{
				notPositive.Add(valueText);
				return;
			}
			if (value < min || value > max)
			{
				outOfRange.Add(valueText);
			}
		}
	}

	public static int ReportWearCurvesNotGiven(
		CutterMaterial material,
		string roles,
		IProgress<IMessage> sink,
		object detail = null
	)
	{
		// Materials that already report wear curves are skipped, and the method returns 1 whenever
		// it posts its single warning.
		if (material == null || material.HasWearCurves) {
			return 0;
		}
		var missing = new List<string>();
		if (material.TemperatureVsHardnessCurve == null || material.TemperatureVsHardnessCurve.Count <= 0) {
			missing.Add(LC.L("硬さの温度特性 (T vs HV)"));
		}
		if (material.TemperatureVsWearCoefficientCurve == null || material.TemperatureVsWearCoefficientCurve.Count <= 0) {
			missing.Add(LC.L("摩耗係数の温度特性 (T vs K)"));
		}
		var list = string.Join(LC.L(", "), missing);
		var matName = material.Name;
		MessageUtil.ConfigurationWarningFmt(sink,
				$"Configuration_Y5oM7",
		$"{roles} が参照しているカッター材料 '{matName}' の摩耗係数 (Archard 摩耗モデル) 用の温度特性 ({list}) が 「NaN」.  加工品質 (μ/a_P) 評価には Comsol 変換が必要です。", detail);
		return 1;
	}

	public static List<(string id, string message)> GetThermalConstantIssues(
		IStructureMaterial material,
		string roles)
	{
		var messageCollector = new MessageCollector();
		// No sink of its own is used, because the collector gathers the messages and they are
		// turned into id and text pairs.
		ReportThermalConstantIssues(material, roles, messageCollector);
		return [
			.. messageCollector.Messages.Select(d => (d.GetId(), d.GetNotification()))
		];
	}

	public static string DescribeContext(string owner, string file)
	{
		var parts = new List<string>();
		if (!string.IsNullOrEmpty(owner)) {
			parts.Add(owner);
		}
		if (!string.IsNullOrEmpty(file)) {
			parts.Add($"file='{file}'");
		}
		// When both parts are null or empty the result is null rather than an empty string.
		return parts.Count > 0 ? string.Join(LC.L(", "), parts) : null;
	}

	public static (string name,
		double heatConductivity_WdmK,
		double density_gdcm3,
		double heatCapacity_JdgK,
		bool hasWearCurves) GetContentKey(IStructureMaterial material)
	{
		// A null material yields a null name and NaN for every value.
		var name = material?.Name;
		var h = material?.HeatConductivity_WdmK ?? double.NaN;
		var rho = material?.Density_gdcm3 ?? double.NaN;
		var cp = material?.HeatCapacity_JdgK ?? double.NaN;
		// Any material that is not a CutterMaterial counts as having wear curves. Because the
		// result is a value tuple, materials with identical checked values give equal keys, and
		// double equality treats NaN fields as equal.
		var hasWear = material is not CutterMaterial c || c.HasWearCurves;
		return (name, h, rho, cp, hasWear);
	}
}
