/*
 * Base for Trigno channels: fixes the frame interval at 0.0135 s and derives NativeSampleRate from
 * samples per frame, so 26 samples per frame gives about 1925.9 Hz.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public abstract class ChannelTrigno : Channel
    {
        protected ChannelTrigno(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, Units unit,
            ChannelTiming timing = ChannelTiming.Fixed, bool enableChannel = true) : base(metaData, unit, timing, enableChannel)
        {
            FrameInterval = 0.0135;
            SamplesPerFrame = samplesPerFrame;
            SampleSize = sampleSize;
            NativeSampleRate = SamplesPerFrame / FrameInterval;
        }
    }
}
