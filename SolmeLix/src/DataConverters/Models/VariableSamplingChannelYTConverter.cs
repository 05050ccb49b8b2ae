/*
 * Times the samples of variable-rate channels by spreading them evenly over the frame. The first
 * sample sits at the frame start plus the offset, and the rest of the frame time is divided by the
 * sample count.
 */
using SolmeLix.DataConverters.Utility;
using System.Linq;

namespace SolmeLix.DataConverters.Models
{
    public class VariableSamplingChannelYTConverter : ChannelYTConverterBase
    {
        private const double DROPPED_SAMPLE_VALUE = 0;

        private static readonly TimeValueRounder _timeValueRounder = new TimeValueRounder();
        private static readonly FrameTimeCalculator _frameTimeCalculator = new FrameTimeCalculator();

        internal override IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples)
        {
            // A dropped packet with no samples still yields one zero value, so the frame keeps a
            // point.
            int length = samples.Count();
            return length > 0
                ? Enumerable.Repeat(DROPPED_SAMPLE_VALUE, length)
                : new[] { DROPPED_SAMPLE_VALUE };
        }

        internal override List<(double time, double value)> ConvertSamples(int concatenatedFrameIndex, int frameConcatenationLength, double startTriggerTimeSeconds, double offset, IEnumerable<double> samples)
        {
            int sampleCount = samples.Count();
            // Example: length 1, offset 0.0015 and 4 samples give (0.0135 - 0.0015) / 4 = 0.003,
            // so times are the start plus 0.0015, 0.0045, 0.0075 and 0.0105. With 0 samples the
            // loop never runs and the list is empty.
            double timeBetweenSamples = (_frameTimeCalculator.GetFrameTimeLength(frameConcatenationLength) - offset) / sampleCount;
            double timeOfSampleZero = _frameTimeCalculator.GetFrameStartTime(concatenatedFrameIndex, frameConcatenationLength, startTriggerTimeSeconds) + offset;

            List<(double, double)> ytValues = new List<(double t, double y)>();
            int sampleIndex = 0;
            foreach (double y in samples)
            {
                double sampleOffset = timeBetweenSamples * sampleIndex++;
                double t = timeOfSampleZero + sampleOffset;
                t = _timeValueRounder.Round(t);
                ytValues.Add((t, y));
            }

            return ytValues;
        }
    }
}
