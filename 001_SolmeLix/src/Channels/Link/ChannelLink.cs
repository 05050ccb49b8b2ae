using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Link
{
    /// <summary>
    /// Channel for linked data whose samples are already in final units and pass through unchanged.
    /// </summary>
    public class ChannelLink : Channel
    {
        /// <summary>
        /// The default samplesPerFrame of -1 and Variable timing mean the frame size is not fixed
        /// unless the caller supplies one.
        /// </summary>
        internal ChannelLink(ChannelTypes type, Units unit, string channelName,
            bool enableChannel = true, int samplesPerFrame = -1, double frameInterval = 1.0,
            ChannelTiming channelTiming = ChannelTiming.Variable) : base(new ChannelMetaData() { }, 
                unit, channelTiming, enableChannel)
        {

            this.Type = type;
            InternalName = channelName;
            Name = channelName;
            SamplesPerFrame = samplesPerFrame;
            FrameInterval = frameInterval;
        }

        public override double GetScaledSample(double sample)
        {
            return sample;
        }
    }



}
