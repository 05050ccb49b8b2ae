/*
 * Converts signed wired analog input counts to volts, dividing out the input and output gains
 * chosen at construction.
 */
using System;
using SolmeLix.Utils;
using SolmeLix.Utils.TrignoCentro;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelWiredAnalog : ChannelTrigno
    {
        double InputGain;
        double OutputGain;
        internal ChannelWiredAnalog(Channel.ChannelMetaData metaData, int samplesPerFrame,
            int sampleSize, WiredAnalogInputSettings.InputGain input,
            WiredAnalogInputSettings.OutputGain output,
            bool enableChannel = true) : base(metaData, samplesPerFrame, sampleSize,
                Units.VOLTS, ChannelTiming.Fixed, enableChannel)
        {
            // Input codes map to powers of two: 4 gives 1, 5 gives 2 and 3 gives 0.5.
            InputGain = Math.Pow(2, (byte)input - 4);
            switch ((byte)output)
            {
                case (0x00):
                    OutputGain = 1;
                    break;
                case ((byte)WiredAnalogInputSettings.OutputGain.V1_375):
                    OutputGain = 1.375;
                    break;
                case ((byte)WiredAnalogInputSettings.OutputGain.V1_25):
                    OutputGain = 1.25;
                    break;
            }
        }
        public override double GetScaledSample(double sample)
        {

            // Raw values at or above 2^SampleSize are moved down by 2^(SampleSize+1) into the
            // negative range; with SampleSize 15, 32768 becomes -32768.
            if (sample >= Math.Pow(2, SampleSize)) sample -= Math.Pow(2, (SampleSize + 1));

            // Example with SampleSize 15 and both gains 1: 16384 gives 4.096 * 0.5 = 2.048 V, then
            // rounded to six decimals.
            var scaledSample = 4.096 * (sample / (Math.Pow(2, SampleSize) * (InputGain) * (OutputGain)));
            return Math.Round(scaledSample, 6);
        }
    }



}
