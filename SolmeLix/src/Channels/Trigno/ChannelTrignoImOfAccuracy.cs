/*
 * Scales raw values by 2^-13 into the caller's unit, with no sign folding, so 8192 gives 1.0.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    class ChannelTrignoImOfAccuracy : ChannelTrigno
    {
        internal ChannelTrignoImOfAccuracy(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, Units unit)
            : base(metaData, samplesPerFrame, sampleSize, unit)
        {
        }

        public override double GetScaledSample(double sample)
        {
            return (int)sample * Math.Pow(2, -13);
        }
    }
}
