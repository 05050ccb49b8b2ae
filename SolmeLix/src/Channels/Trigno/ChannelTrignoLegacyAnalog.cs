/*
 * Converts raw offset-binary analog counts from legacy Trigno sensors, using a gain and two
 * offsets chosen from a sensor type code and a range index. The constructor fills InternalGain,
 * InternalOffset and ExternalOFfset once. GetScaledSample applies them to every sample with no
 * conversion factor. The per-frame sample count changes only when both an update rate and a
 * non-None operation are given.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    class ChannelTrignoLegacyAnalog : ChannelTrigno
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
        private float InternalOffset;
        private float ExternalOFfset;

        /// <summary>
        /// Each table has four entries indexed by the range argument. Only the table-backed type
        /// codes read them, and those codes need range 0 to 3.
        /// </summary>
        internal readonly float[] FSRAdapterGain = new float[4] { 30.769232f, 30.769232f, 30.769232f, 30.769232f };
        internal readonly float[] FSRAdapterInternalOffset = new float[4] { 1.6f, 1.6f, 1.6f, 1.6f };
        internal readonly float[] FSRAdapterExternalOffset = new float[4] { 0, 0, 0, 0 };

        internal readonly float[] TriggerAdapterGain = new float[4] { -0.32100052f, -0.32100052f, -0.32100052f, -0.32100052f };
        internal readonly float[] TriggerAdapterInternalOffset = new float[4] { 0.0f, 0.0f, 0.0f, 0.0f };
        internal readonly float[] TriggerAdapterExternalOffset = new float[4] { 0.0747664f, 0.0747664f, 0.0747664f, 0.0747664f };

        internal readonly float[] AnalogInputAdapterGain = new float[4] { -0.3210f, -0.3210f, -0.3210f, -0.3210f };
        internal readonly float[] AnalogInputAdapterInternalOffset = new float[4] { -1.674f, -1.674f, -1.674f, -1.674f };
        internal readonly float[] AnalogInputAdapterExternalOffset = new float[4] { 0, 0, 0, 0 };

        internal readonly float[] GoniometerAdapterGain = new float[4] { 1813f, 2221f, 1413f, 2221f };
        internal readonly float[] GoniometerAdapterInternalOffset = new float[4] { 0, 0, 0, 0 };
        internal readonly float[] GoniometerAdapterExternalOffset = new float[4] { 0, 0, 0, 0 };

        internal readonly float[] LoadCellSensorGain = new float[4] { 1015, 2025, 506, 2025 };
        internal readonly float[] LoadCellSensorInternalOffset = new float[4] { 0, 0, 0, 0 };
        internal readonly float[] LoadCellSensorExternalOffset = new float[4] { 0, 0, 0, 0 };

        internal readonly float[] DRSensorGain = new float[4] { 150.0f, 300.0f, 150.0f, 300.0f };
        internal readonly float[] DRSensorInternalOffset = new float[4] { 0, 0, 0, 0 };
        internal readonly float[] DRSensorExternalOffset = new float[4] { 0, 0, 0, 0 };

        internal ChannelTrignoLegacyAnalog(ChannelMetaData metaData, int samplesPerFrame, int sampleSize, int opUpdateRate, OpType opType, int range, int type)
            : base(metaData, samplesPerFrame, sampleSize, Units.MILLIVOLTS)
        {
            // Codes 0, 1, 2, 3, 9 and 5 set only a gain, which leaves both offsets at their
            // default of 0.
            switch (type)
            {
                case 0: // single EMG
                case 1: // multi EMG
                case 2: // accelerometer
                case 3: // gyro
                case 9: // high gain
                    InternalGain = 0.3f;
                    break;
                case 5: // 16 bit emg
                    InternalGain = 0.27f;
                    break;
                case 4: // FSR
                    InternalGain = FSRAdapterGain[range];
                    InternalOffset = FSRAdapterInternalOffset[range];
                    ExternalOFfset = FSRAdapterExternalOffset[range];
                    break;
                case 6: // load cell
                    InternalGain = LoadCellSensorGain[range];
                    InternalOffset = LoadCellSensorInternalOffset[range];
                    ExternalOFfset = LoadCellSensorExternalOffset[range];
                    break;
                case 7: // goniometer
                    InternalGain = GoniometerAdapterGain[range];
                    InternalOffset = GoniometerAdapterInternalOffset[range];
                    ExternalOFfset = GoniometerAdapterExternalOffset[range];
                    break;
                case 10: // 1-input adapter
                    InternalGain = AnalogInputAdapterGain[range];
                    InternalOffset = AnalogInputAdapterInternalOffset[range];
                    ExternalOFfset = AnalogInputAdapterExternalOffset[range];
                    break;
                case 12: // DR
                    InternalGain = DRSensorGain[range];
                    InternalOffset = DRSensorInternalOffset[range];
                    ExternalOFfset = DRSensorExternalOffset[range];
                    break;
                case 13: // Trigger Adapter
                    InternalGain = TriggerAdapterGain[range];
                    InternalOffset = TriggerAdapterInternalOffset[range];
                    ExternalOFfset = TriggerAdapterExternalOffset[range];
                    break;
                default:
                    break;
            }
            OpUpdateRate = opUpdateRate;
            Type = opType;

            // Unlike ChannelTrignoAnalog, the switch to the update rate also needs a non-None
            // operation type. SamplesPerFrame takes the rate while NativeSampleRate uses the
            // original argument. With samplesPerFrame 26, opUpdateRate 2 and Mean, SampleRate is
            // about 148.1 Hz and NativeSampleRate about 1925.9 Hz.
            if (OpUpdateRate > 0 && Type != OpType.None)
            {
                SamplesPerFrame = OpUpdateRate;
                NativeSampleRate = samplesPerFrame / FrameInterval;
            }
        }
        /// <summary>
        /// Computes the signed count (raw minus 0x8000) times 3.3/65535, adds InternalOffset,
        /// divides by InternalGain, then adds ExternalOFfset; the trailing + 0 changes nothing.
        /// Example: type 0 (gain 0.3, offsets 0) maps raw 0x8000 + 1000 to about 0.050355 / 0.3 ≈
        /// 0.16785. The negative gains in the trigger and 1-input tables invert the sign.
        /// </summary>
        public override double GetScaledSample(double sample)
        {
            return (
                    (
                    (
                    ((short)(sample - 0x8000))
                     * (3.3 / 65535)
                     + InternalOffset
                    )
                    / InternalGain
                    )
                    + ExternalOFfset
                )
                + 0;
        }
    }
}
