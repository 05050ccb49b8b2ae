/*
 * Converts frames of raw channel samples into time-value lists, delegating each channel's timing
 * to its converter from the channel map. A start trigger time must be set once before Parse is
 * called. An optional stop trigger, also set once, marks samples beyond it on the last frame.
 * Trigger offsets are microseconds within a frame and are capped at 13499.
 */
using SolmeLix.DataConverters.Models;
using SolmeLix.DataConverters.Utility;
using SolmeLix.Transforms;
namespace SolmeLix.DataConverters
{
    public class YTDataConverter
    {
        public const ushort NO_START_TRIGGER = 0;
        public const ushort NO_STOP_TRIGGER = 13499;

        /// <summary>
        /// A real offset is never negative, so -1 marks a trigger that has not been set.
        /// </summary>
        private const double UNSET_TRIGGER_TIME = -1;
        /// <summary>
        /// Time given to samples after the stop trigger; their values are kept.
        /// </summary>
        private const double OUTSIDE_OF_TRIGGER_TIME = -1;

        private static readonly UnitConverter _unitConverter = new UnitConverter();
        private static readonly FrameTimeCalculator _frameStartTimeCalculator = new FrameTimeCalculator();

        private readonly IReadOnlyDictionary<Guid, ChannelYTConverterBase> _channelInfo;
        private readonly int _frameConcatenationLength;
        private double _startTriggerTimeSeconds = UNSET_TRIGGER_TIME;
        private double _stopTriggerTimeSeconds = UNSET_TRIGGER_TIME;

        public YTDataConverter(IReadOnlyDictionary<Guid, ChannelYTConverterBase> channelInfo, int frameConcatenationLength)
        {
            _channelInfo = channelInfo;
            _frameConcatenationLength = frameConcatenationLength;
        }

        public YTData Parse(IEnumerable<ChannelFrameData> frameData, IEnumerable<EventData> frameEvents, int concatenatedFrameIndex, bool isLastFrame)
        {
            if (_startTriggerTimeSeconds == UNSET_TRIGGER_TIME)
            {
                throw new InvalidOperationException("Cannot convert data if the start trigger time has not been set");
            }

            YTData ytData = new YTData();

            foreach (var frame in frameData)
            {
                // Channels without a converter are skipped. A channel id that appears twice in one
                // frame makes the Add below throw.
                if (_channelInfo.TryGetValue(frame.Guid, out ChannelYTConverterBase? channelInfo))
                {
                    // Values from dropped packets are replaced by the converter's filler values
                    // before timing.
                    var samples = frame.IsDropped
                        ? channelInfo.ConvertDroppedSamples(frame.Samples)
                        : frame.Samples;

                    List<(double time, double value)> ytValues = channelInfo.ConvertSamples(
                                concatenatedFrameIndex,
                                _frameConcatenationLength,
                                _startTriggerTimeSeconds,
                                ConvertOffsetTimeToSeconds(frame.Offset),
                                samples);
                    ytData.ParsedData.Add(frame.Guid, ytValues);
                }
            }

            double frameStartTimeSeconds = _frameStartTimeCalculator.GetFrameStartTime(
                concatenatedFrameIndex,
                _frameConcatenationLength,
                _startTriggerTimeSeconds);
            if (frameEvents != null)
            {
                foreach (var fEvent in frameEvents)
                {
                    double eventTimeSec = fEvent.EventTime / 1000000.0;   // Convert from micro seconds to seconds
                    // Event times are relative to the frame start, which already has the start
                    // trigger subtracted.
                    ytData.ParsedEvents.Add(frameStartTimeSeconds + eventTimeSec);
                }
            }

            if (isLastFrame && _stopTriggerTimeSeconds != UNSET_TRIGGER_TIME)
            {
                // The stop offset counts from the start of the last sub-frame of a concatenated
                // frame. Example: length 1, index 10, start trigger 0.001 and stop 0.005 give a
                // frame start of 0.134 and a stop time of 0.139; later samples get time -1.
                double stopTriggerTimeAbsolute = frameStartTimeSeconds + _frameStartTimeCalculator.GetFrameTimeLength(_frameConcatenationLength - 1) + _stopTriggerTimeSeconds;
                foreach (List<(double time, double value)> channelData in ytData.ParsedData.Values)
                {
                    for (int c = 0; c < channelData.Count; c++)
                    {
                        (double time, double value) = channelData[c];
                        if (time > stopTriggerTimeAbsolute)
                        {
                            channelData[c] = (OUTSIDE_OF_TRIGGER_TIME, value);
                        }
                    }
                }
            }

            return ytData;
        }

        /// <summary>
        /// Can be set only once per instance, since a second call throws, so each collection needs
        /// a new converter.
        /// </summary>
        public void SetStartTriggerTime(ushort startTriggerOffset)
        {
            if (_startTriggerTimeSeconds != UNSET_TRIGGER_TIME)
            {
                throw new InvalidOperationException($"Start trigger time was already set: cannot set start trigger time multiple times");
            }
            _startTriggerTimeSeconds = ConvertOffsetTimeToSeconds(startTriggerOffset);
        }

        public void SetStopTriggerTime(ushort stopTriggerOffset)
        {
            if (_stopTriggerTimeSeconds != UNSET_TRIGGER_TIME)
            {
                throw new InvalidOperationException($"Stop trigger time was already set: cannot set stop trigger time multiple times");
            }
            _stopTriggerTimeSeconds = ConvertOffsetTimeToSeconds(stopTriggerOffset);
        }

        private static double ConvertOffsetTimeToSeconds(ushort offset)
        {
            // 13499 µs is the largest accepted offset, just under the 13500 µs frame length.
            if (offset > NO_STOP_TRIGGER)
            {
                throw new ArgumentException($"{nameof(offset)} cannot be greater than {NO_STOP_TRIGGER}", nameof(offset));
            }
            return _unitConverter.ToSeconds(offset);
        }
    }
}
