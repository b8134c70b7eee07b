/*
 * Turns P, X or S into a TimeSpan, using the first of them, in that order, that is not NaN.
 */
namespace Hi.NcParsers.Claims.Classics
{
    [Obsolete]
    public class PauseClaim : IPauseClaim
    {
        private double p;
        private double x;
        private double s;

        public double P { get => p; set => p = value; }
        public double X { get => x; set => x = value; }
        public double S { get => s; set => s = value; }

        public TimeSpan PauseDuration
        {
            get
            {
                // P is scaled by 0.001, so P 1500 gives 1.5 s, while X and S count as seconds.
                // Fields start at 0, not NaN, so an untouched claim yields zero from P, and all
                // three NaN throws.
                if (double.IsNaN(P) == false)
                    return TimeSpan.FromSeconds(P * 0.001);
                else if (double.IsNaN(X) == false)
                    return TimeSpan.FromSeconds(X);
                else if (double.IsNaN(S) == false)
                    return TimeSpan.FromSeconds(S);
                else
                    throw new InvalidProgramException(LMessage.DbaerA);
            }
        }
    }
}
