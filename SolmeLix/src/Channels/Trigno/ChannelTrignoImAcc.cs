/*
 * Scales raw 16-bit accelerometer counts to G, dividing by a factor chosen from the configured
 * range.
 */
using SolmeLix.Exceptions;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoImAcc : ChannelTrigno
    {
        private int Range;
        private int mRange;
        private int OdrDivider;
        private int Odr;
        private int DLPF;
        private int Decimator;

        private bool SelfTest;

        internal readonly float[] ScaleFactor = new float[4] { 16384, 8192, 4096, 2048 };

        private bool Unsigned;

        /// <summary>
        /// Only ranges 2, 4, 8 and 16 map to a ScaleFactor index (0 to 3). Any other value throws
        /// ChannelBindingException, so a constructed channel always has a valid index.
        /// </summary>
        internal ChannelTrignoImAcc(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, int range, bool unsigned = false) : base(metaData, samplesPerFrame, sampleSize, Utils.Units.G)
        {
            Unsigned = unsigned;
            Range = range;
            if (Range == 2)
                mRange = 0;
            else if (Range == 4)
                mRange = 1;
            else if (Range == 8)
                mRange = 2;
            else if (Range == 16)
                mRange = 3;
            else
                throw new ChannelBindingException($"Error: mode not available");
        }

        public int ChannelRange => Range;

        /// <summary>
        /// Unsigned data is shifted by 0x8000 to signed first. Example: range 4 uses 8192, so a
        /// signed count of 4096 gives 0.5.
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
