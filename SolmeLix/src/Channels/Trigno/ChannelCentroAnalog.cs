/*
 * Converts raw wired analog counts to volts, using an input gain that is a power of two and one of
 * three output gains. It also sets MinValue and MaxValue from the same conversion.
 */
using SolmeLix.Utils;
using SolmeLix.Utils.TrignoCentro;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelCentroAnalog : ChannelTrigno
    {
        private double InputGain;
        private double OutputGain;

        internal ChannelCentroAnalog(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, WiredAnalogInputSettings.InputGain input, WiredAnalogInputSettings.OutputGain output, bool enableChannel = true)
            : base(metaData, samplesPerFrame, sampleSize, Units.VOLTS, ChannelTiming.Fixed, enableChannel)
        {
            // The input gain is 2^(input - 4): input 4 gives 1, and input 6 gives 4.
            InputGain = System.Math.Pow(2, (byte)(input) - 4);
            if ((byte)output == 0)
            {
                OutputGain = 1;
            }
            else if (output == WiredAnalogInputSettings.OutputGain.V1_375)
            {
                OutputGain = 1.375;
            }
            else if (output == WiredAnalogInputSettings.OutputGain.V1_25)
            {
                OutputGain = 1.25;
            }

            // Both limits go through GetScaledSample, which folds 2^SampleSize to -2^SampleSize.
            // With SampleSize 16 and both gains 1, the range is -4.096 to about 4.0959.
            MinValue = GetScaledSample(System.Math.Pow(2, SampleSize));
            MaxValue = GetScaledSample(System.Math.Pow(2, SampleSize) - 1);
        }

        public override double GetScaledSample(double sample)
        {
            // Values at or above 2^SampleSize are read as negative by subtracting 2^(SampleSize +
            // 1), which treats the value as (SampleSize + 1)-bit two's complement.
            if (sample >= System.Math.Pow(2, SampleSize))
            {
                sample -= System.Math.Pow(2, SampleSize + 1);
            }
            return (4.096) * (sample / (System.Math.Pow(2, SampleSize) * InputGain * OutputGain));
        }
    }
}
