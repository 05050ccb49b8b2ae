/*
 * Scales raw 16-bit gyroscope counts to degrees per second, dividing by a factor chosen from the
 * configured full-scale range.
 */
using SolmeLix.Exceptions;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoImGyro : ChannelTrigno
    {

        private int Range;
        private int mRange;
        private int OdrDivider;
        private int Odr;
        private int DLPF;
        private int Decimator;

        private bool SelfTest;

        internal readonly float[] ScaleFactor = new float[4] { 131.0f, 65.5f, 32.8f, 16.4f };

        private bool Unsigned;

        /// <summary>
        /// Ranges 250, 500, 1000 and 2000 select ScaleFactor index 0 to 3. Anything else throws
        /// ChannelBindingException, so ChannelRange always holds one of those four values.
        /// </summary>
        internal ChannelTrignoImGyro(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, int range, bool unsigned = false) : base(metaData, samplesPerFrame, sampleSize, Utils.Units.DEG_S)
        {
            Unsigned = unsigned;
            Range = range;
            if (Range == 250)
                mRange = 0;
            else if (Range == 500)
                mRange = 1;
            else if (Range == 1000)
                mRange = 2;
            else if (Range == 2000)
                mRange = 3;
            else
                throw new ChannelBindingException($"Error: mode not available");
        }

        public int ChannelRange => Range;

        /// <summary>
        /// Offset-binary data has 0x8000 subtracted first. Example: range 500 uses 65.5, so a
        /// signed count of 655 gives 10 deg/s.
        /// </summary>
        public override double GetScaledSample(double sample)
        {
            if (Unsigned)
            {
                sample -= 0x8000;
            }
            return SelfTest ? (short)(sample) : (short)(sample) / ScaleFactor[mRange];
        }
    }
}
