/*
 * Maps frame indices to seconds at 0.0135 s per frame. A concatenated frame of length 2 spans
 * 0.027 s, so index 3 starts at 0.081 s minus the start trigger time.
 */
namespace SolmeLix.DataConverters.Utility
{
    internal class FrameTimeCalculator
    {
        public const double FRAME_INTERVAL = 0.0135;

        public double GetFrameStartTime(int concatenatedFrameIndex, int frameConcatenationLength, double startTriggerTimeSeconds)
        {
            return (concatenatedFrameIndex * GetFrameTimeLength(frameConcatenationLength)) - startTriggerTimeSeconds;
        }

        public double GetFrameTimeLength(int frameConcatenationLength)
        {
            return frameConcatenationLength * FRAME_INTERVAL;
        }
    }
}
