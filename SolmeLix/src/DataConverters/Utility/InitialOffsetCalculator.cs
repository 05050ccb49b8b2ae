/*
 * Gives the time from the end of the skipped frames to the channel's next sample on its grid, or 0
 * when the start offset is not positive. Example: t0 0.002, period 0.004 and 2 skipped frames
 * (0.027 s) give index floor(6.25)+1 = 7 and offset 0.002 + 0.028 - 0.027 = 0.003.
 */
namespace SolmeLix.DataConverters.Utility
{
    public class InitialOffsetCalculator
    {
        private const double FRAME_INTERVAL = 0.0135; // Seconds

        public double GetInitialOffset(double samplingPeriod, double t0Offset, int numberOfSkippedFrames)
        {
            if (t0Offset <= 0) { return 0; }

            double skippedTime = numberOfSkippedFrames * FRAME_INTERVAL;

            int firstSampleIndexOfCurrentFrame = skippedTime < t0Offset ? 0 : (int)Math.Floor((skippedTime - t0Offset) / samplingPeriod) + 1;

            double initialOffset = t0Offset + (samplingPeriod * firstSampleIndexOfCurrentFrame) - skippedTime;
            return initialOffset;
        }
    }
}
