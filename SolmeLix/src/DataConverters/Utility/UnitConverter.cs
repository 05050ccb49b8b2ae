/*
 * Converts between microseconds and seconds; for example, 13499 µs becomes 0.013499 s.
 */
namespace SolmeLix.DataConverters.Utility
{
    internal class UnitConverter
    {
        public double ToSeconds(ushort microseconds)
        {
            return ((double)microseconds) / 1e6;
        }

        public double ToMicroseconds(double seconds)
        {
            return seconds * 1e6;
        }
    }
}
