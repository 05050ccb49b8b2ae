/*
 * Reads raw values as 32-bit two's complement and scales them by 2^-30 into whatever unit the
 * caller passes.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    class ChannelTrignoImOf : ChannelTrigno
    {
        private int Odr;

        internal ChannelTrignoImOf(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, Units unit) : base(metaData, samplesPerFrame, sampleSize, unit)
        {
        }

        public override double GetScaledSample(double sample)
        {
            // Example: 2^30 gives 1.0, while 3221225472 is folded to -2^30 and gives -1.0.
            if (sample >= Math.Pow(2, 31))
            {
                sample -= Math.Pow(2, 32);
            }
            return (int)sample * Math.Pow(2, -30);
        }
    }
}
