/*
 * Base for per-channel timing strategies: one method replaces a dropped packet's values and the
 * other assigns each sample a time. The internal constructor limits subclasses to this assembly.
 */
namespace SolmeLix.DataConverters.Models
{
    public abstract class ChannelYTConverterBase
    {
        internal ChannelYTConverterBase()
        {
        }

        internal abstract IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples);
        internal abstract List<(double time, double value)> ConvertSamples(int concatenatedFrameIndex, int frameConcatenationLength, double startTriggerTimeSeconds, double offset, IEnumerable<double> samples);
    }
}
