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
        /// dataOut enables the channel, scaleFactor is the samples per frame and deltaX the frame
        /// interval in seconds. The default scaleFactor of -1 and Variable timing mean the frame
        /// size is not fixed unless the caller supplies one.
        /// </summary>
        internal ChannelLink(ChannelTypes type, Units unit, string channelName,
            bool dataOut = true, int scaleFactor = -1, double deltaX = 1.0,
            ChannelTiming timing = ChannelTiming.Variable) : base(new ChannelMetaData() { }, 
                unit, timing, dataOut)
        {

            this.Type = type;
            InternalName = channelName;
            Name = channelName;
            SamplesPerFrame = scaleFactor;
            FrameInterval = deltaX;
        }

        public override double GetScaledSample(double sample)
        {
            return sample;
        }
    }



}
