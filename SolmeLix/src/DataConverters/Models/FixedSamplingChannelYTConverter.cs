/*
 * Assigns evenly spaced times to samples of fixed-rate channels that have a constant sample count
 * per frame. Each frame's first sample sits at the frame start, shifted by the channel's initial
 * offset and by the frame offset. Later samples follow one sampling period apart, and dropped
 * packets become the same number of zeros.
 */
using SolmeLix.DataConverters.Utility;
using System.Linq;

namespace SolmeLix.DataConverters.Models
{
    public class FixedSamplingChannelYTConverter : ChannelYTConverterBase
    {
        private const double DROPPED_SAMPLE_VALUE = 0;

        private static readonly TimeValueRounder _timeValueRounder = new TimeValueRounder();
        private static readonly InitialOffsetCalculator _initialOffsetCalculator = new InitialOffsetCalculator();
        private static readonly FrameTimeCalculator _frameTimeCalculator = new FrameTimeCalculator();

        private readonly double _samplingPeriod;
        private readonly double _initialOffset;

        public FixedSamplingChannelYTConverter(double samplingPeriod, double t0Offset, int numberOfSkippedFrames)
        {
            _samplingPeriod = samplingPeriod;
            // Computed once from the channel's start offset and the number of skipped frames, then
            // added to every frame.
            _initialOffset = _initialOffsetCalculator.GetInitialOffset(samplingPeriod, t0Offset, numberOfSkippedFrames);
        }

        internal override IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples)
        {
            return Enumerable.Repeat(DROPPED_SAMPLE_VALUE, samples.Count());
        }

        internal override List<(double time, double value)> ConvertSamples(int concatenatedFrameIndex, int frameConcatenationLength, double startTriggerTimeSeconds, double offset, IEnumerable<double> samples)
        {
            int count = 0;
            // Example: period 0.001, initial offset 0, offset 0.0002, frame index 2, length 1 and
            // start trigger 0.0001 give 0.0002 + 0.027 - 0.0001 = 0.0271. Samples then land at
            // 0.0271, 0.0281 and so on.
            double baseTime = _initialOffset + offset + _frameTimeCalculator.GetFrameStartTime(concatenatedFrameIndex, frameConcatenationLength, startTriggerTimeSeconds);
            List<(double, double)> result = new List<(double time, double value)>();
            foreach (double y in samples)
            {
                double t = baseTime + (_samplingPeriod * count++);
                t = _timeValueRounder.Round(t);
                double val = y;
                result.Add((t, val));
            }
            return result;
        }
    }
}
