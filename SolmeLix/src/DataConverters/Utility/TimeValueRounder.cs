/*
 * Rounds times to 9 decimals (nanoseconds), so 0.30000000000000004 becomes 0.3.
 */
namespace SolmeLix.DataConverters.Utility
{
    internal class TimeValueRounder
    {
        private const int DECIMAL_PRECISION = 9;

        public double Round(double seconds)
        {
            return Math.Round(seconds, DECIMAL_PRECISION);
        }
    }
}
