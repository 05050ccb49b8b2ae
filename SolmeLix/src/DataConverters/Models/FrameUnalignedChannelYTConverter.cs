/*
 * Turns blocks of raw samples into (time, value) pairs when the sample period does not divide the
 * frame length evenly, so successive frames carry differing sample counts. The constructor finds
 * the shortest cycle of frames that holds a whole number of samples, and cumulative sample counts
 * within a cycle are taken as a ceiling of the proportional share. Where the first frame falls in
 * that cycle is unknown, so a list of candidate offsets is kept. Each ConvertSamples call narrows
 * that list under a lock using the block's sample count, then times the samples from the first
 * remaining candidate.
 */
using SolmeLix.DataConverters.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.DataConverters.Models
{
    public class FrameUnalignedChannelYTConverter : ChannelYTConverterBase
    {
        private const double DROPPED_SAMPLE_VALUE = 0.0;
        private const double ACCEPTABLE_ERROR = 0.00000001;
        private const int MIN_CYCLE_LENGTH = 1;
        private const int MAX_CYCLE_LENGTH = 250;
        private static readonly TimeValueRounder _timeValueRounder = new TimeValueRounder();
        private static readonly FrameTimeCalculator _frameTimeCalculator = new FrameTimeCalculator();

        private readonly double _samplingPeriod;
        private readonly double _initialOffset;
        private readonly int _framesPerCycle;
        private readonly int _samplesPerCycle;
        /// <summary>
        /// Candidate positions of frame 0 within the cycle, starting as 0 to _framesPerCycle - 1;
        /// AlignmentKnown is true once one remains. Access in ConvertSamples is serialized by
        /// _validFramesOffLock.
        /// </summary>
        private readonly LinkedList<int> _validFramesOff;

        private readonly object _validFramesOffLock = new object();

        /// <summary>
        /// Delegates to the single-argument constructor; t0Offset and numberOfSkippedFrames are not
        /// used.
        /// </summary>
        [Obsolete(
            "This constructor is deprecated, utilize " +
            "FrameUnalignedChannelYTConverter(double samplingPeriod).")]
        public FrameUnalignedChannelYTConverter(
            double samplingPeriod,
            double t0Offset,
            int numberOfSkippedFrames) : this(samplingPeriod)
        {
        }

        public FrameUnalignedChannelYTConverter(double samplingPeriod)
        {
            _samplingPeriod = samplingPeriod;

            _initialOffset = 0.0;

            var frameTime = _frameTimeCalculator.GetFrameTimeLength(1);

            double error(double val) => System.Math.Abs(val - System.Math.Round(val));

            // Tries cycle lengths 1 to 250 and takes the first whose sample count is within
            // ACCEPTABLE_ERROR of an integer, e.g. with 2.5 samples per frame, 1 frame gives 2.5
            // and 2 frames give 5, so the cycle is 2 frames and 5 samples.
            var cycleLengthSampleCountPair = Enumerable.Range(MIN_CYCLE_LENGTH, MAX_CYCLE_LENGTH)
                .Select(i => (i, (i * frameTime / samplingPeriod)))
                .FirstOrDefault(pair => error(pair.Item2) < ACCEPTABLE_ERROR);

            var (cycleLength, sampleCount) = cycleLengthSampleCountPair;

            // FirstOrDefault yields (0, 0.0) when no length matches, so a zero length means no
            // cycle was found.
            if (cycleLength == 0)
                throw new ArgumentOutOfRangeException(nameof(samplingPeriod),
                    "No cycle of 1 to 250 frames holds a whole number of samples for this sampling period.");

            _samplesPerCycle = (int)System.Math.Round(sampleCount);
            _framesPerCycle = cycleLength;

            _validFramesOff = new LinkedList<int>();
            ResetAssumptions();
        }

        public int FramesPerCycle => _framesPerCycle;

        public bool AlignmentKnown => _validFramesOff.Count == 1;

        /// <summary>
        /// Keeps the count of dropped samples but replaces every value with DROPPED_SAMPLE_VALUE.
        /// </summary>
        internal override IEnumerable<double> ConvertDroppedSamples(IEnumerable<double> samples) =>
            Enumerable.Repeat(DROPPED_SAMPLE_VALUE, samples.Count());

        internal override List<(double time, double value)> ConvertSamples(
            int concatenatedFrameIndex,
            int frameConcatenationLength,
            double startTriggerTimeSeconds,
            double offset,
            IEnumerable<double> samples)
        {
            var sampleCount = samples.Count();
            int frameOff;

            lock (this._validFramesOffLock) 
            {
                // Index of the block's first raw frame, since each concatenated frame spans
                // frameConcatenationLength raw frames.
                var frameIndex = concatenatedFrameIndex * frameConcatenationLength;

                RemoveInvalidFramesOff(
                    frameIndex,
                    frameConcatenationLength,
                    sampleCount);

                // Position of this block's first frame within the cycle, taken from the first
                // surviving candidate even when alignment is still ambiguous.
                frameOff = (_validFramesOff.First() + frameIndex) % _framesPerCycle;
            }

            // Cumulative samples up to the block's end minus the block's own count gives the
            // samples before its first sample, as a fraction of a cycle; with 2 frames, 5 samples,
            // frameOff 1 and 2 samples this is (5 - 2) / 5 = 0.6, against a frame position of 0.5.
            var plateau = (SamplesFromZero(frameOff + frameConcatenationLength - 1) - sampleCount) / (double)_samplesPerCycle;
            var plateauFramePosition = frameOff / (double)_framesPerCycle;
            // Converts that fractional gap into seconds over a whole cycle, so the example above
            // gives 0.1 cycle, i.e. 0.2 frame times from frame start to first sample.
            var offsetFromPlateauToFrameStart = _framesPerCycle * (plateau - plateauFramePosition) * _frameTimeCalculator.GetFrameTimeLength(1);

            var frameStartTime = _initialOffset + offset + _frameTimeCalculator.GetFrameStartTime(concatenatedFrameIndex, frameConcatenationLength, startTriggerTimeSeconds);

            var frameStartToZero = frameStartTime + offsetFromPlateauToFrameStart;

            return samples.Select((value, index) =>
                    (timeValue: _timeValueRounder.Round(index * _samplingPeriod + frameStartToZero), value))
                .ToList();
        }

        /// <summary>
        /// Samples in cycle frames 0 through index; with 5 samples over 2 frames, index 0 gives 3,
        /// index 1 gives 5 and index -1 gives 0.
        /// </summary>
        private int SamplesFromZero(int index)
        {
            return (int)System.Math.Ceiling(_samplesPerCycle * (index + 1) / (double)_framesPerCycle);
        }

        private void ResetAssumptions()
        {
            _validFramesOff.Clear();
            foreach (var i in Enumerable.Range(0, _framesPerCycle))
                _validFramesOff.AddLast(i);
        }

        private bool RemoveInvalidFramesOff(
            int frameIndex,
            int frameConcatenationLength,
            int sampleCount)
        {
            var isPossibleSampleCount = IsPossibleSampleCount(
                frameConcatenationLength,
                sampleCount);

            // Skips pruning for an impossible count, and for blocks spanning whole cycles, whose
            // count is the same at every offset.
            if (!isPossibleSampleCount || frameConcatenationLength % _framesPerCycle == 0)
                return isPossibleSampleCount;

            var originalCount = _validFramesOff.Count;

            RemoveAll(_validFramesOff, offset =>
                !IsOffsetValid(
                    offset,
                    frameIndex,
                    frameConcatenationLength,
                    sampleCount));

            var anyValidOffsets = _validFramesOff.Any();

            if (anyValidOffsets == false)
            {
                // No candidate fit this block, so every offset is restored.
                ResetAssumptions();

                // If the list had been narrowed, earlier blocks may have pruned wrongly, so
                // pruning is retried once against the full set; a full set that still empties
                // throws.
                if (originalCount < _framesPerCycle) 
                    return RemoveInvalidFramesOff(
                        frameIndex,
                        frameConcatenationLength,
                        sampleCount);

                throw new Exception("Sample count deemed possible for frame concatenation " +
                    "length but no valid offset into cycle found.");
            }

            return anyValidOffsets;
        }

        private static int RemoveAll<T>(
            LinkedList<T> list,
            Predicate<T> match)
        {
            var conuntRemoved = 0;

            for (var node = list.First; node != null;)
            {
                // The next node is read before removal, because a removed node no longer links to
                // the rest of the list.
                var next = node.Next;

                if (match(node.Value))
                {
                    list.Remove(node);
                    conuntRemoved++;
                }

                node = next;
            }

            return conuntRemoved;
        }

        private bool IsPossibleSampleCount(
            int frameConcatenationLength,
            int sampleCount)
        {
            // The first frames of a cycle hold the most samples and the last the fewest, so the
            // count must fall between those two totals; for one frame of a 5-in-2 cycle that is 2
            // to 3.
            var min = SamplesFromZero(frameConcatenationLength - 1);
            var max = (SamplesFromZero(_framesPerCycle - 1) - SamplesFromZero(_framesPerCycle - frameConcatenationLength - 1));
            return sampleCount >= max && sampleCount <= min;
        }

        private bool IsOffsetValid(
            int offset,
            int frameNumber,
            int frameConcatenationLength,
            int sampleCount)
        {
            // Position in the cycle of this block's first frame if frame 0 sat at offset.
            var f = (frameNumber + offset) % _framesPerCycle;

            return (SamplesFromZero(f - 1 + frameConcatenationLength) - SamplesFromZero(f - 1)) == sampleCount;
        }
    }
}
