using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoAnalogGen2 : ChannelTrigno
    {
        public enum OpType
        {
            None = 0,
            Mean = 1,
            Rms = 2
        };

        private int NumMuxSignals;
        private OpType Type;
        private int OpWindowSize;
        private int OpUpdateRate;
        private float InternalGain;
        private int ConversionFactor;
        private bool IsRms;
        private int sampleSize;
        private int bitShiftCorrection = -1;


        internal ChannelTrignoAnalogGen2(ChannelMetaData metaData, int sampleFreq, int samplesPerFrame, int sampleSize, int opUpdateRate, OpType opType, int gain, int rangeReduction, int type, bool rms)
            : base(metaData, samplesPerFrame, sampleSize, Units.VOLTS)
        {
            // Gain in GetScaledSample is the configured gain times 5.
            InternalGain = gain * 5;
            ConversionFactor = 1000;
            NativeSampleRate = sampleFreq;
            IsRms = rms;
            OpUpdateRate = opUpdateRate;
            Type = opType;
            this.sampleSize = sampleSize;


            if (OpUpdateRate > 0)
            {
                SamplesPerFrame = OpUpdateRate;
                NativeSampleRate = samplesPerFrame / 0.0135;
            }

            // SampleRate is a getter-only property, so this constructor value is fixed and does
            // not follow SamplesPerFrame.
            SampleRate = NativeSampleRate; //Overriding the SampleRate

            if(IsRms)
            {
                //RMS values are represented as u(48-2N-A)Q(2N+A) format
                var A = 48 - (sampleSize + 2 * rangeReduction);

                // remove the exponential shift
                bitShiftCorrection = (int)Math.Pow(2, A);
            }
            else
            {
                //NOTE there does not seem to be a variant where its EMG data AND provides an RMS value
                //so where the bit shift correct would be shifted by Pow(2,N-2)
                // 24 - (24 + 0) = 24 - 24 = 0
                var A = 24 - (sampleSize + rangeReduction);
                // Example: 16-bit samples with no reduction give 2^8, which rescales the value to
                // 24-bit magnitude.
                bitShiftCorrection = (int)Math.Pow(2, A); //removes the exponential shift, which is 0 for 24 bit EMG samples
            }
        }

        public override double SampleRate { get; }

        public override double GetScaledSample(double sample)
        {
            var threshold = (int)Math.Pow(2, sampleSize - 1);
            var range = (int)Math.Pow(2, sampleSize);
            var miScalingExponent = (int)Math.Pow(2, 23);

            if (IsRms)
                return Math.Sqrt(bitShiftCorrection * sample) * (5.0 / miScalingExponent / InternalGain) *  ConversionFactor;

            // Sign extension at bit sampleSize - 1, e.g. 24-bit 0x800000 becomes -8388608.
            if (sample >= threshold)
                sample -= range;

            // Example: -8388608 at gain 1 with correction 1 gives -8388608 * 2.5 / 2^23 / 5 * 1000
            // = -500 mV.
            return bitShiftCorrection * sample * (2.5 / miScalingExponent / InternalGain) * ConversionFactor;
        }
    }
}
