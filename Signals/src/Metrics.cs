using MathNet.Numerics.Statistics;

namespace Signals;

/// <summary>
/// Single values computed over a block of samples.
/// </summary>
public static class Metrics
{
    /// <summary>
    /// Root mean square; NaN for an empty block.
    /// </summary>
    public static double RMS(double[] samples)
    {
        return ArrayStatistics.RootMeanSquare(samples);
    }
}
