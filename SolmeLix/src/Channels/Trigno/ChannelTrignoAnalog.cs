/*
 * Converts raw analog counts to output values for several adapter types, chosen by an integer type
 * code. The constructor picks the gain, offsets, conversion factor and unit from that code and a
 * range index. GetScaledSample then applies them to each sample in either a linear offset-binary
 * form or an RMS form. A positive opUpdateRate replaces the per-frame sample count.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelTrignoAnalog : ChannelTrigno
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
        private float InternalOffset;
        private float ExternalOffset;

        /// <summary>
        /// These per-range tables are indexed by the constructor's range argument, so range must be
        /// 0 to 3 in any branch that reads them.
        /// </summary>
        internal readonly float[] FSRAdapterGain = new float[4] { 32.5000000f / 1000, 32.5000000f / 1000, 32.5000000f / 1000, 32.500000f / 1000 };
        internal readonly float[] FSRAdapterInternalOffset = new float[4] { 1.6f, 1.6f, 1.6f, 1.6f };
        internal readonly float[] FSRAdapterExternalOffset = new float[4] { 0, 0, 0, 0 };

        internal readonly float[] GoniometerAdapterGain = new float[4] { 1813, 2221, 1413, 2221 };
        internal readonly float[] GoniometerAdapterInternalOffset = new float[4] { 0, 0, 0, 0 };
        internal readonly float[] GoniometerAdapterExternalOffset = new float[4] { 0, 0, 0, 0 };

        internal readonly float[] LoadCellSensorGain = new float[4] { 1015, 2025, 506, 2025 };
        internal readonly float[] LoadCellSensorInternalOffset = new float[4] { 0, 0, 0, 0 };
        internal readonly float[] LoadCellSensorExternalOffset = new float[4] { 0, 0, 0, 0 };

        internal readonly float[] ScaleFactor = new float[4] { 150.0f, 150.0f, 300.0f, 300.0f };

        internal ChannelTrignoAnalog(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, int opUpdateRate, OpType opType, int range, int type, bool rms, bool enableChannel = true)
            : base(metaData, samplesPerFrame, sampleSize, Units.MILLIVOLTS, ChannelTiming.Fixed, enableChannel)
        {
            // Types 30, 15 and 25 use fixed constants and never index the tables. Types 22 and 23
            // and the fallback branch scale by 1000; the others scale by 1.
            if (type == 30 || type == 15)
            {
                InternalGain = 1;
                ConversionFactor = 1;
                InternalOffset = 0;
                ExternalOffset = 0;
                Unit = Units.VOLTS;
            }
            else if (type == 20)
            {
                InternalGain = FSRAdapterGain[range];
                InternalOffset = FSRAdapterInternalOffset[range];
                ExternalOffset = FSRAdapterExternalOffset[range];
                ConversionFactor = 1;
                Unit = Units.Percentage;
            }
            else if (type == 22)
            {
                InternalGain = LoadCellSensorGain[range];
                InternalOffset = LoadCellSensorInternalOffset[range];
                ExternalOffset = LoadCellSensorExternalOffset[range];
                ConversionFactor = 1000;
                Unit = Units.MILLIVOLTS;
            }
            else if (type == 23)
            {
                InternalGain = GoniometerAdapterGain[range];
                InternalOffset = GoniometerAdapterInternalOffset[range];
                ExternalOffset = GoniometerAdapterExternalOffset[range];
                ConversionFactor = 1000;
                Unit = Units.MILLIVOLTS;
            }
            else if (type == 25)
            {
                InternalGain = -0.321f;
                InternalOffset = -1.674f;
                ExternalOffset = -5.000f;
                ConversionFactor = 1;
                Unit = Units.VOLTS;
            }
            else
            {
                InternalGain = ScaleFactor[range];
                ConversionFactor = 1000;
                InternalOffset = 0;
                ExternalOffset = 0;
                Unit = Units.MILLIVOLTS;
            }
            IsRms = rms;
            OpUpdateRate = opUpdateRate;
            Type = opType;
            // SamplesPerFrame takes the update rate, but NativeSampleRate uses the constructor
            // argument. With samplesPerFrame 26 and opUpdateRate 2, SampleRate is about 148.1 Hz
            // while NativeSampleRate stays about 1925.9 Hz.
            if (OpUpdateRate > 0)
            {
                SamplesPerFrame = OpUpdateRate;
                NativeSampleRate = samplesPerFrame / FrameInterval;
            }
        }

        public override double GetScaledSample(double sample)
        {
            // The RMS path takes the square root of the raw value and applies the gain and
            // conversion factor, but neither offset.
            if (IsRms)
            {
                return Math.Sqrt(sample) *
                    (3.3 / 65535) /
                    InternalGain *
                    ConversionFactor;
            }
            // Subtracting 0x8000 turns offset-binary counts 0 to 65535 into signed values -32768
            // to 32767, and 3.3/65535 turns counts into volts before the offsets, gain and factor
            // apply. Example: the fallback branch with range 0 (gain 150, factor 1000) maps raw
            // 0x8000 + 1000 to 1000 × 3.3/65535 ≈ 0.050355, then / 150 ≈ 0.0003357, then × 1000 ≈
            // 0.3357.
            return ((((short)(sample - 0x8000)) * (3.3 / 65535) + InternalOffset) / InternalGain + ExternalOffset) * ConversionFactor;
        }
    }
}
