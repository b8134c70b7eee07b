/*
 * Groups claims in a single readonly list that callers fill in place.
 */
using Hi.GeometrySimulation;
using System.Collections.Generic;

namespace DrameLio.SoftParsers.ClaimBased
{
	public class SentenceClaim : IClaim
	{
		public List<IClaim> ClaimList => ClaimList_;
		readonly List<IClaim> ClaimList_ = new();
	}
}
