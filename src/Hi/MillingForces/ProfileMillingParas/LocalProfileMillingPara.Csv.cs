namespace Hi.MillingForces.ProfileMillingParas
{
	public partial class LocalProfileMillingPara
	{
		const string sInterval = ProfileMillingParaMapXN.CsvSeparator;
		/// <summary>Round-trip number format of <see cref="CsvText"/>.</summary>
		const string sNoFormat = "R";
	}
}
