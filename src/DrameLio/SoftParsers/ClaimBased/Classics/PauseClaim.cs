/*
 * Turns a pause claim into a duration from the first of P, X or S that is not NaN, checked in that
 * order.
 */
using Hi.GeometrySimulation;
using System;

namespace DrameLio.SoftParsers.ClaimBased.Classics
{
	public class PauseClaim : IPauseClaim
	{
		public double P { get; set; }
		public double X { get; set; }
		public double S { get; set; }
		public TimeSpan PauseDuration
		{
			get
			{
				if (!double.IsNaN(P))
				{
					// P counts thousandths of a second, so P = 500 gives 0.5 s, while X and S
					// count whole seconds.
					return TimeSpan.FromSeconds(P * 0.001);
				}
				if (!double.IsNaN(X))
				{
					return TimeSpan.FromSeconds(X);
				}
				if (!double.IsNaN(S))
				{
					return TimeSpan.FromSeconds(S);
				}
				// Reached only when all three values are NaN.
				throw new InvalidProgramException(Reg.PauseClaim.PauseClaimThrowInvalidProgramException);
			}
		}
	}
}
