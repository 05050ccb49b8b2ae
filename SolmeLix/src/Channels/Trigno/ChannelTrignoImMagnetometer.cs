/*
 * Converts raw 16-bit magnetometer counts to microtesla with the fixed factor 9800/65535, after an
 * optional 0x8000 shift for unsigned data. For example, a signed count of 1000 gives about 149.54.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoImMagnetometer : ChannelTrigno
    {
        private bool SelfTest;
        private bool Unsigned;

        internal ChannelTrignoImMagnetometer(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, bool unsigned = false)
            : base(metaData, samplesPerFrame, sampleSize, Units.MICROTESLA)
        {
            Unsigned = unsigned;
        }

        public override double GetScaledSample(double sample)
        {
            if (Unsigned)
                sample -= 0x8000;
            return SelfTest ? (short)(sample) : (short)(sample) * 9800.0 / 65535;
        }
    }
}
