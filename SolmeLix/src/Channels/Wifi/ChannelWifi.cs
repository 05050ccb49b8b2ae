/*
 * Base for Wi-Fi channels: gives each one a random Id and fixed timing. It takes samples per
 * frame, sample size, frame interval, type and unit from the subclass.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Wifi
{
    public abstract class ChannelWifi : Channel
    {
        internal int SampleSize;
        public double Gain;

        protected ChannelWifi(int samplesPerFrame, int sampleSize, float frameInterval,
            ChannelTypes type, Units unit) : base(new ChannelMetaData(), unit, ChannelTiming.Fixed)
        {
            Type = type;
            SamplesPerFrame = samplesPerFrame;
            SampleSize = sampleSize;
            FrameInterval = frameInterval;
        }
    }
}
