/*
 * Timing kind passed to each simulated channel; Fixed is the zero default.
 */
namespace SolmeLix.Utils
{
    public enum ChannelTiming
    {
        Fixed,
        Variable,
        None
    }
}
