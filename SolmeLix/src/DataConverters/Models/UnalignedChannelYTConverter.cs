/*
 * Times the samples of fixed-rate channels whose sample count varies from frame to frame. Sample
 * times lie on a grid with one sampling period between points, starting at _startTime. Each
 * frame's samples go into the grid slots that fall within the frame, counted back from the frame's
 * end. Two fallbacks apply when the sample count does not match the number of slots.
 */
using SolmeLix.DataConverters.Utility;
using System.Linq;

namespace SolmeLix.DataConverters.Models
{
    public class UnalignedChannelYTConverter : ChannelYTConverterBase
    {
        private const double DROPPED_SAMPLE_VALUE = 0;
        private const double INDEX_EPSILON = 0.00000001;

        private static readonly TimeValueRounder _timeValueRounder = new TimeValueRounder();
        private static readonly FrameTimeCalculator _frameTimeCalculator = new FrameTimeCalculator();

        private readonly double _samplingPeriod;
        private readonly double _startTime;

        public UnalignedChannelYTConverter(double samplingPeriod)
            : this(samplingPeriod, 0, 0)
        { }

        public UnalignedChannelYTConverter(double samplingPeriod, double t0Offset, int numberOfSkippedFrames)
        {
            _samplingPeriod = samplingPeriod;
            // With the one-argument constructor both terms are 0, so the grid starts at time 0.
            _startTime = t0Offset - (numberOfSkippedFrames * _frameTimeCalculator.GetFrameTimeLength(1));
        }

        internal override IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples)
        {
            return Enumerable.Repeat(DROPPED_SAMPLE_VALUE, samples.Count());
        }

        internal override List<(double time, double value)> ConvertSamples(int concatenatedFrameIndex, int frameConcatenationLength, double startTriggerTimeSeconds, double offset, IEnumerable<double> samples)
        {
            double frameTimeLength = _frameTimeCalculator.GetFrameTimeLength(frameConcatenationLength);
            double frameMinimumTimeSample = frameTimeLength * concatenatedFrameIndex;
            double frameMaximumTimeSample = frameTimeLength * (concatenatedFrameIndex + 1);

            var sampleCount = samples.Count();
            if (sampleCount == 0)
            {
                return new List<(double time, double value)>();
            }

            double timeOfIndexZeroSample = _startTime - startTriggerTimeSeconds;
            // First and last bound the grid slots inside the frame. Example: period 0.001, start
            // 0, frame index 1 and length 1 give min 0.0135, max 0.027, first 14 and last 27,
            // which is 13 slots. Eleven samples then get indices 16 to 26, at times 0.016 to 0.026
            // minus the start trigger.
            int firstSampleIndex = SampleIndex(_startTime, frameMinimumTimeSample);
            int lastSampleIndex = SampleIndex(_startTime, frameMaximumTimeSample);
            int sampleIndex = lastSampleIndex - sampleCount;

            //Handle cases where there are (a) more samples in the frame than can fit in the calculated offsets, (b) there is one sample fewer in the frame than the calculated offsets expect
            if (firstSampleIndex + sampleCount > lastSampleIndex)
            {
                timeOfIndexZeroSample = frameMinimumTimeSample - startTriggerTimeSeconds;
                sampleIndex = 0;
            }
            else if (firstSampleIndex + sampleCount == lastSampleIndex - 1)
            {
                timeOfIndexZeroSample = frameMaximumTimeSample - (sampleCount * _samplingPeriod) - startTriggerTimeSeconds;
                sampleIndex = 0;
            }

            return samples.Select((value, index) => ((_timeValueRounder.Round(((sampleIndex + index) * _samplingPeriod) + timeOfIndexZeroSample), value))).ToList();
        }

        /// <summary>
        /// Returns the index of the first grid slot at or after the given time, never below 0.
        /// INDEX_EPSILON keeps a time lying exactly on a slot from being pushed to the next slot by
        /// rounding error.
        /// </summary>
        private int SampleIndex(double sampleOffset, double time)
        {
            return (int)Math.Max(0, Math.Ceiling((time - sampleOffset - INDEX_EPSILON) / _samplingPeriod));
        }
    }
}
