/*
 * Converts legacy accelerometer counts to g by choosing a per-range sensitivity from one of two
 * tables according to the sensor type code.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno.Legacy
{
    class NamespaceDoc
    {
    }

    public class ChannelTrignoLegacyAcc : ChannelTrigno
    {
        int NumMuxSignals;
        int OpWindowSize;
        int OpUpdateRate;
        float InternalGain;
        /// <summary>
        /// Sensitivities in volts per g for range codes 0 to 3; NineGAccGain differs from
        /// SixGAccGain at ranges 1 and 3.
        /// </summary>
        internal readonly float[] SixGAccGain = { 0.800F, 0.800F, 0.206F, 0.206F };
        internal readonly float[] NineGAccGain = { 0.800F, 0.308F, 0.206F, 0.0836F };
        int ConversionFactor;
        float InternalOffset;
        float ExternalOFfset;

        internal ChannelTrignoLegacyAcc(Channel.ChannelMetaData metaData, int samplesPerFrame, int sampleSize, int range, int type) : base(metaData, samplesPerFrame, sampleSize, Units.G, ChannelTiming.Fixed, true)
        {
            // Type codes 0, 1, 2, 5 and 9 select the six-g table, and 3, 4, 6, 7 and 8 the nine-g
            // table.
            switch (type)
            {
                default:
                    break;

                case 0:
                    InternalGain = SixGAccGain[range];
                    break;

                case 1:
                    InternalGain = SixGAccGain[range];
                    break;

                case 2:
                    InternalGain = SixGAccGain[range];
                    break;
                case 3:
                    InternalGain = NineGAccGain[range];
                    break;
                case 4:
                    InternalGain = NineGAccGain[range];
                    break;
                case 5:
                    InternalGain = SixGAccGain[range];
                    break;
                case 6:
                    InternalGain = NineGAccGain[range];
                    break;
                case 7:
                    InternalGain = NineGAccGain[range];
                    break;
                case 8:
                    InternalGain = NineGAccGain[range];
                    break;
                case 9:
                    InternalGain = SixGAccGain[range];
                    break;
            }
        }

        public override double GetScaledSample(double sample)
        {
            // Same offset-binary to volts step as the BT channels, then divides by volts per g.
            // Example at range 0: 33768 gives 0.050355 V / 0.800 = 0.0629 g.
            return (short)(sample - 32768.0) * 3.3 / 65535.0 / ((double)InternalGain);
        }
    }

}
