/*
 * Converts between times in seconds and (frame number, microsecond offset) pairs on a 0.0135 s
 * frame grid. When the start trigger is enabled, both directions shift by its offset so they share
 * the same origin.
 */
using SolmeLix.DataConverters.Utility;

namespace SolmeLix.DataConverters.Utility
{
    public class TimeStampToFrameNumberOffsetConverter
    {
        public const int TIME_STAMP_DECIMAL_PRECISION = 6;
        private const int FRAME_NUMBER_DECIMAL_ROUNDING = 6;
        private const double FRAME_INTERVAL = 0.0135;
        private static readonly UnitConverter _unitConverter = new UnitConverter();

        private double _startOffset;

        public TimeStampToFrameNumberOffsetConverter(bool startTriggerEnabled, ushort initialOffset)
        {
            _startOffset = startTriggerEnabled
                ? _unitConverter.ToSeconds(initialOffset)
                : 0;
        }

        public (uint frameNumber, ushort frameOffset) ConvertToFrameNumberOffset(double timeStampRaw)
        {
            double timeStamp = timeStampRaw + _startOffset;

            if (timeStamp < 0)
            {
                throw new ArgumentException($"{nameof(timeStamp)} cannot be negative");
            }

            // Rounding to 6 decimals before the cast keeps a value like 2.9999999999 from
            // truncating to frame 2; otherwise the cast drops the fraction. Example: 0.03 s gives
            // 2.2222, so frame 2, leaving 0.003 s, which is an offset of 3000 µs.
            uint frameNumber = (uint)Math.Round(timeStamp / FRAME_INTERVAL, FRAME_NUMBER_DECIMAL_ROUNDING);
            double remainingTimeSeconds = timeStamp - (frameNumber * FRAME_INTERVAL);
            int frameOffset = (int)Math.Round(_unitConverter.ToMicroseconds(remainingTimeSeconds));

            if (frameOffset < 0)
            {
                throw GetConversionException("Frame offset cannot be negative.", timeStamp, frameNumber, frameOffset);
            }
            // Offsets must fit within one frame, so a remainder that rounds to more than 13499 µs
            // throws.
            if (frameOffset > YTDataConverter.NO_STOP_TRIGGER)
            {
                throw GetConversionException($"Frame offset cannot exceed {YTDataConverter.NO_STOP_TRIGGER}.", timeStamp, frameNumber, frameOffset);
            }

            return (frameNumber, (ushort)frameOffset);
        }

        /// <summary>
        /// Inverse of the conversion above: frame 2 with offset 3000 gives 0.027 + 0.003 = 0.03,
        /// minus the start offset.
        /// </summary>
        public double ConvertToTimeStamp((uint frameNumber, ushort frameOffset) frameNumberOffset)
        {
            double frameTimeSeconds = frameNumberOffset.frameNumber * FRAME_INTERVAL;
            double offsetTimeSeconds = _unitConverter.ToSeconds(frameNumberOffset.frameOffset);
            return frameTimeSeconds + offsetTimeSeconds - _startOffset;
        }

        private static Exception GetConversionException(string failedCondition, double timeStamp, uint frameNumber, int offset)
        {
            return new InvalidOperationException(
                $"{failedCondition}\r\n" +
                $"Failed to convert time '{timeStamp}' to frame number offset format. " +
                $"Calculated frame number as '{frameNumber}' and frame offset as '{offset}'.");
        }
    }
}
