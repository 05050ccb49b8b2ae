/*
 * Converts raw integer samples from BT and Wifi sensor streams into volts, g, degrees per second,
 * microtesla, orientation units and hertz. Each class's constructor picks its scale factors and
 * display limits, usually from four-entry tables indexed by a range code that must be 0 to 3, then
 * stores them in private fields. GetScaledSample then applies one fixed formula per raw sample
 * using only those fields. The shared base constructor records fixed timing, the channel type,
 * samples per frame, sample size and frame interval, so subclasses only add scaling state.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.BT
{
    /// <summary>
    /// Base for every channel here: it passes empty metadata and ChannelTiming.Fixed to Channel and
    /// copies the frame layout arguments, leaving scaling to subclasses.
    /// </summary>
    public abstract class ChannelBt : Channel
    {
        /// <summary>
        /// Bits per raw sample as given to the constructor; the orientation accuracy channels
        /// always pass 32.
        /// </summary>
        internal int SampleSize;

        /// <summary>
        /// Public copy of the selected scale factor: the sensitivity table value for most channels,
        /// 1 for the Wifi, magnetometer and orientation ones. The scaling formulas read their own
        /// private copies, so changing Gain after construction does not change scaled samples.
        /// </summary>
        public double Gain = 0;

        protected ChannelBt(int samplesPerFrame, int sampleSize, float frameInterval,
            ChannelTypes type, Units unit) :
            base(new ChannelMetaData() { }, unit, ChannelTiming.Fixed)
        {
            Type = type;
            SamplesPerFrame = samplesPerFrame;
            SampleSize = sampleSize;
            FrameInterval = frameInterval;
        }
    }


    class ChannelBtArithmeticMean : ChannelBt
    {
        /// <summary>
        /// Entries 0 and 1 and entries 2 and 3 are equal, so range codes 0/1 and 2/3 give the same
        /// limits and gain.
        /// </summary>
        readonly float[] _MinRange = { -0.012f, -0.012f, -0.0055f, -0.0055f };
        readonly float[] _MaxRange = { 0.012f, 0.012f, 0.0055f, 0.0055f };
        readonly float[] _SensitivityScaleFactor = { 150.0f, 150.0f, 300.0f, 300.0f };

        float InternalGain;

        internal ChannelBtArithmeticMean(int samplesPerFrame, int sampleSize, float frameInterval, int range) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ArithmeticMean, Units.VOLTS)
        {
            // Any range outside 0 to 3 throws IndexOutOfRangeException here, before any other
            // field is set.
            InternalGain = _SensitivityScaleFactor[range];

            this.MinValue = _MinRange[range];
            this.MaxValue = _MaxRange[range];

            this.Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // Treats the raw value as offset binary around 32768, converts the signed count to
            // volts over a 3.3 V span and divides by the sensitivity. Example at range 0: 33768
            // gives 1000 counts, 1000 * 3.3 / 65535 = 0.050355 V, / 150 = 0.0003357.
            return (short)(sample - 32768.0) * 3.3 / 65535.0 / InternalGain;
        }
    }

    class ChannelBtDebug : ChannelBt
    {
        internal ChannelBtDebug(int samplesPerFrame, int sampleSize, float frameInterval) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.Debug, Units.VOLTS)
        {
        }

        public override double GetScaledSample(double sample)
        {
            // Same offset-binary to volts step as the other voltage channels but with no gain
            // applied: 33768 gives 0.050355 V.
            return (short)(sample - 32768.0) * 3.3 / 65535.0;
        }
    }

    class ChannelBtEmg : ChannelBt
    {
        readonly float[] _MinRange = { -0.012f, -0.012f, -0.0055f, -0.0055f };
        readonly float[] _MaxRange = { 0.012f, 0.012f, 0.0055f, 0.0055f };
        readonly float[] _SensitivityScaleFactor = { 150.0f, 150.0f, 300.0f, 300.0f };
        /// <summary>
        /// Per-range adapter tables read by the five-argument constructor; every table is indexed
        /// by the same range code, so range must be 0 to 3 for any type that uses them.
        /// </summary>
        internal readonly float[] FSRAdapterGain = { 30.769232F, 30.769232F, 30.769232F, 30.769232F };
        internal readonly float[] FSRAdapterInternalOffset = { 1.6F, 1.6F, 1.6F, 1.6F };
        internal readonly float[] FSRAdapterExternalOffset = { 0.0F, 0.0F, 0.0F, 0.0F };
        internal readonly float[] GoniometerAdapterGain = { 1813F, 2221F, 1413F, 2221F };
        internal readonly float[] GoniometerAdapterInternalOffset = { 0.0F, 0.0F, 0.0F, 0.0F };
        internal readonly float[] GoniometerAdapterExternalOffset = { 0.0F, 0.0F, 0.0F, 0.0F };
        internal readonly float[] LoadCellSensorGain = { 1015F, 2025F, 506F, 2025F };
        internal readonly float[] LoadCellSensorInternalOffset = { 0.0F, 0.0F, 0.0F, 0.0F };
        internal readonly float[] LoadCellSensorExternalOffset = { 0.0F, 0.0F, 0.0F, 0.0F };

        float InternalGain;
        float InternalOffset;
        float ExternalOffset;

        internal ChannelBtEmg(int samplesPerFrame, int sampleSize, float frameInterval, int range) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.EMG, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            Gain = _SensitivityScaleFactor[range];

            this.MinValue = _MinRange[range];
            this.MaxValue = _MaxRange[range];
        }

        /// <summary>
        /// Picks gain and offsets by the numeric type code; the adapter and fallback branches index
        /// tables by range, while the avantiIMU and goniometerAdapter2 branches ignore range.
        /// </summary>
        internal ChannelBtEmg(int samplesPerFrame, int sampleSize, float frameInterval, int range, int type) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.EMG, Units.VOLTS)
        {
            const int avantiIMU = 30; // magic number to note this type of device via product type number (c# enum type)
            const int fsrAdapter = 20;
            const int goniometerAdapter = 23;
            const int goniometerAdapter2 = 25;
            const int loadcellSensor = 22;

            // The avantiIMU code gives unit gain and zero offsets, so GetScaledSample returns
            // plain volts.
            if (type == avantiIMU)
            {
                InternalGain = 1.0f;
                Gain = 1.0f;
                InternalOffset = 0.0f;
                ExternalOffset = 0.0f;
            }
            else if (type == fsrAdapter)
            {
                InternalGain = FSRAdapterGain[range];
                Gain = FSRAdapterGain[range];
                InternalOffset = FSRAdapterInternalOffset[range];
                ExternalOffset = FSRAdapterExternalOffset[range];
            }
            else if (type == loadcellSensor)
            {
                InternalGain = LoadCellSensorGain[range];
                Gain = LoadCellSensorGain[range];
                InternalOffset = LoadCellSensorInternalOffset[range];
                ExternalOffset = LoadCellSensorExternalOffset[range];
            }
            else if (type == goniometerAdapter)
            {
                InternalGain = GoniometerAdapterGain[range];
                Gain = GoniometerAdapterGain[range];
                InternalOffset = GoniometerAdapterInternalOffset[range];
                ExternalOffset = GoniometerAdapterExternalOffset[range];

            }
            else if (type == goniometerAdapter2)
            {
                // goniometerAdapter2 uses fixed constants instead of tables: a negative gain and
                // two negative offsets.
                InternalGain = -0.321F;
                Gain = -0.321F;
                InternalOffset = -1.674F;
                ExternalOffset = -5F;
            }
            else
            {
                // Any type code not listed falls back to the EMG sensitivity with zero offsets,
                // matching the four-argument constructor.
                InternalGain = _SensitivityScaleFactor[range];
                Gain = _SensitivityScaleFactor[range];
                InternalOffset = 0.0F;
                ExternalOffset = 0.0F;
            }

            // Limits always come from the EMG tables, whatever adapter type chose the gain.
            this.MinValue = _MinRange[range];
            this.MaxValue = _MaxRange[range];
        }

        public override double GetScaledSample(double sample)
        {
            // The internal offset is added before dividing by the gain and the external offset
            // after. Example FSR adapter: 32768 gives (0 + 1.6) / 30.769232 = 0.052. Example
            // goniometerAdapter2: 32768 gives (0 - 1.674) / -0.321 - 5 = 5.215 - 5 = 0.215.
            return ((short)(sample - 32768.0) * 3.3 / 65535.0 + InternalOffset) / InternalGain + ExternalOffset;
        }
    }

    class ChannelBtFaultLog : ChannelBt
    {
        readonly float[] _MinRange = { -0.012f, -0.012f, -0.0055f, -0.0055f };
        readonly float[] _MaxRange = { 0.012f, 0.012f, 0.0055f, 0.0055f };
        readonly float[] _SensitivityScaleFactor = { 150.0f, 150.0f, 300.0f, 300.0f };

        float InternalGain;

        /// <summary>
        /// Uses the same tables and formula as the arithmetic mean channel but reports
        /// ChannelTypes.Debug.
        /// </summary>
        public ChannelBtFaultLog(int samplesPerFrame, int sampleSize, float frameInterval, int range) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.Debug, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];

            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];

            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // Example at range 2: 33768 gives 0.050355 V / 300 = 0.00016785.
            return (short)(sample - 32768.0) * 3.3 / 65535.0 / InternalGain;
        }
    }

    public class ChannelBtImAcc : ChannelBt
    {
        /// <summary>
        /// Limits are plus and minus 2, 4, 8 or 16 g, and the matching table entry is the count per
        /// g for that range.
        /// </summary>
        readonly float[] _MinRange = { -2.0f, -4.0f, -8.0f, -16.0f };
        readonly float[] _MaxRange = { 2.0f, 4.0f, 8.0f, 16.0f };
        internal readonly float[] _SensitivityScaleFactor = { 16384.0f, 8192.0f, 4096.0f, 2048.0f };

        float Range_To_G_Factor;
        bool IsSelfTest;

        internal ChannelBtImAcc(int samplesPerFrame, int sampleSize, float frameInterval, int range, bool selfTest) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ACC, Units.G)
        {
            // In self-test mode GetScaledSample returns raw signed counts instead of g.
            IsSelfTest = selfTest;

            Range_To_G_Factor = _SensitivityScaleFactor[range];

            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];

            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // Divides the signed count by counts per g. Example at range 1: 8192 / 8192 = 1.0 g;
            // the same 8192 in self-test returns 8192.
            return IsSelfTest ? (short)sample : ((short)sample / Range_To_G_Factor);
        }
    }


    public class ChannelBtImGyro : ChannelBt
    {
        readonly float[] _MinRange = { -250.0f, -500.0f, -1000.0f, -2000.0f };
        readonly float[] _MaxRange = { 250.0f, 500.0f, 1000.0f, 2000.0f };
        /// <summary>
        /// Counts per degree per second for the 250 to 2000 deg/s ranges listed above it.
        /// </summary>
        internal readonly float[] _SensitivityScaleFactor = { 131.0f, 65.5f, 32.8f, 16.4f };

        float Range_To_Deg_Factor;
        bool IsSelfTest;

        internal ChannelBtImGyro(int samplesPerFrame, int sampleSize, float frameInterval, int range, bool selfTest) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.GYRO, Units.DEG_S)
        {
            IsSelfTest = selfTest;
            Range_To_Deg_Factor = _SensitivityScaleFactor[range];

            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];

            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // Example at range 0: 131 / 131 = 1.0 deg/s; at range 3 the same 131 counts give 131 /
            // 16.4 = 7.99 deg/s.
            return IsSelfTest ? (short)sample : ((short)sample / Range_To_Deg_Factor);
        }
    }


    public class ChannelBtImMag : ChannelBt
    {
        float Range_To_Mt_Factor;
        bool IsSelfTest;

        internal ChannelBtImMag(int samplesPerFrame, int sampleSize, float frameInterval, bool selfTest) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.MAG, Units.MICROTESLA)
        {
            // The magnetometer has no range code: limits are fixed at plus and minus 100 and Gain
            // is 1.
            IsSelfTest = selfTest;

            MinValue = -100;
            MaxValue = 100;

            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Scales the signed count by 4915 / 32768. Example: 100 counts give 491500 / 32768 =
            // 15.0 µT.
            return IsSelfTest ? (short)sample : ((short)sample * 4915F / 32768.0F);
        }
    }

    public class ChannelBtImOrientation : ChannelBt
    {
        internal ChannelBtImOrientation(int samplesPerFrame, int sampleSize, float frameInterval) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ORIENTATION, Units.Orientation)
        {
            MinValue = -1.0;
            MaxValue = 1.0;

            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Raw values from 2^31 upward are shifted down by 2^32 so they map to the negative
            // half of a signed 32-bit number before the int cast.
            if (sample >= 2147483648)
                sample = sample - Math.Pow(2, 32);
            // Scales by 2^-30, so 2^30 gives 1.0 and 3 * 2^30 becomes -2^30 after the shift and
            // gives -1.0.
            return (int)sample * Math.Pow(2, -30);
        }
    }

    public class ChannelBtImOrientationAccuracy : ChannelBt
    {
        /// <summary>
        /// The sample size is fixed at 32 bits, so callers pass only samples per frame and frame
        /// interval.
        /// </summary>
        internal ChannelBtImOrientationAccuracy(int samplesPerFrame, float frameInterval) :
            base(samplesPerFrame, 32, frameInterval, ChannelTypes.ACCURACY, Units.OrientationAccuracy)
        {
            MinValue = -1.0;
            MaxValue = 1.0;

            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Scales by 2^-13: 8192 gives 1.0 and 4096 gives 0.5.
            return (int)sample * Math.Pow(2, -13);
        }
    }

    class ChannelBtMedianFrequency : ChannelBt
    {
        double InternalGain;
        double frequency;
        int size;
        int nativeSize;
        double Y;

        public ChannelBtMedianFrequency(int samplesPerFrame, int rawsampleSize, float frameIntervalAsSec, int range, int winSize, int adcSampleRate) :
            base(samplesPerFrame, rawsampleSize, frameIntervalAsSec, ChannelTypes.MedianFrequency, Units.Hz)
        {
            // Worked example: adcSampleRate 1000 and frame interval 0.5 give frequency 2000;
            // rawsampleSize 8 and winSize 256 give nativeSize 8 - 1 = 7 and Y = 2^(8 - 7) = 2.
            this.frequency = (double)adcSampleRate / (double)frameIntervalAsSec;
            this.size = rawsampleSize;
            this.nativeSize = (int)Math.Log(winSize, 2) - 1;
            this.Y = this.size > this.nativeSize ? Math.Pow(2, this.size - this.nativeSize) : 1;

            // Continuing the example: InternalGain = 2000 / 2^9 = 3.90625 Hz per raw step.
            InternalGain = this.frequency / Math.Pow(2, this.size + 1);
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Adds half of Y before scaling, so with Y = 2 and gain 3.90625 a raw 10 gives (10 +
            // 1) * 3.90625 = 42.97 Hz. When size does not exceed nativeSize, Y is 1 and the shift
            // is 0.5.
            sample = (sample + this.Y / 2) * (InternalGain);

            return sample;
        }
    }

    class ChannelBtRMS : ChannelBt
    {
        /// <summary>
        /// Minimum is 0 in every range because the square root in GetScaledSample is never
        /// negative.
        /// </summary>
        readonly float[] _MinRange = { 0, 0, 0, 0 };
        readonly float[] _MaxRange = { 0.012f, 0.012f, 0.0055f, 0.0055f };
        readonly float[] _SensitivityScaleFactor = { 150.0f, 150.0f, 300.0f, 300.0f };

        float InternalGain;

        internal ChannelBtRMS(int samplesPerFrame, int sampleSize, float frameInterval, int range) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.RMS, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // Takes the square root of the raw value before the volts conversion. Example at range
            // 0: 1000000 gives 1000 counts, 0.050355 V, / 150 = 0.0003357.
            return (Math.Sqrt(sample) * 3.3 / 65535.0) / InternalGain;
        }
    }

    /// <summary>
    /// Same tables, limits and formula as ChannelBtImAcc; only the public Gain differs.
    /// </summary>
    public class ChannelWifiAcc : ChannelBt
    {
        readonly float[] _MinRange = { -2.0f, -4.0f, -8.0f, -16.0f };
        readonly float[] _MaxRange = { 2.0f, 4.0f, 8.0f, 16.0f };
        internal readonly float[] _SensitivityScaleFactor = { 16384.0f, 8192.0f, 4096.0f, 2048.0f };

        float Range_To_G_Factor;
        bool IsSelfTest;

        internal ChannelWifiAcc(int samplesPerFrame, int sampleSize, float frameInterval, int range, bool selfTest) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ACC, Units.G)
        {
            IsSelfTest = selfTest;

            Range_To_G_Factor = _SensitivityScaleFactor[range];

            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];

            // Gain is 1 here while the BT accelerometer stores the sensitivity; scaling uses
            // Range_To_G_Factor either way.
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Example at range 3: 2048 / 2048 = 1.0 g.
            return IsSelfTest ? (short)sample : ((short)sample / Range_To_G_Factor);
        }
    }


    public class ChannelWifiGyro : ChannelBt
    {
        readonly float[] _MinRange = { -250.0f, -500.0f, -1000.0f, -2000.0f };
        readonly float[] _MaxRange = { 250.0f, 500.0f, 1000.0f, 2000.0f };
        internal readonly float[] _SensitivityScaleFactor = { 131.0f, 65.5f, 32.8f, 16.4f };

        float Range_To_Deg_Factor;
        bool IsSelfTest;

        internal ChannelWifiGyro(int samplesPerFrame, int sampleSize, float frameInterval, int range, bool selfTest) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.GYRO, Units.DEG_S)
        {
            IsSelfTest = selfTest;
            Range_To_Deg_Factor = _SensitivityScaleFactor[range];

            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];

            // Gain is 1 here while the BT gyroscope stores the sensitivity; scaling still divides
            // by Range_To_Deg_Factor.
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            return IsSelfTest ? (short)sample : ((short)sample / Range_To_Deg_Factor);
        }
    }


    public class ChannelWifiMag : ChannelBt
    {
        float Range_To_Mt_Factor;
        bool IsSelfTest;

        internal ChannelWifiMag(int samplesPerFrame, int sampleSize, float frameInterval, bool selfTest) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.MAG, Units.MICROTESLA)
        {
            IsSelfTest = selfTest;

            MinValue = -100;
            MaxValue = 100;

            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Same 4915 / 32768 scaling as the BT magnetometer: 100 counts give 15.0 µT.
            return IsSelfTest ? (short)sample : ((short)sample * 4915F / 32768.0F);
        }
    }

    /// <summary>
    /// Same derivation and formula as ChannelBtMedianFrequency, with frequency, nativeSize, Y and
    /// gain worked out identically.
    /// </summary>
    class ChannelWifiMedianFrequency : ChannelBt
    {
        double InternalGain;
        double frequency;
        int size;
        int nativeSize;
        double Y;

        public ChannelWifiMedianFrequency(int samplesPerFrame, int rawsampleSize, float frameIntervalAsSec, int range, int winSize, int adcSampleRate) :
            base(samplesPerFrame, rawsampleSize, frameIntervalAsSec, ChannelTypes.MedianFrequency, Units.Hz)
        {
            this.frequency = (double)adcSampleRate / (double)frameIntervalAsSec;
            this.size = rawsampleSize;
            this.nativeSize = (int)Math.Log(winSize, 2) - 1;
            this.Y = this.size > this.nativeSize ? Math.Pow(2, this.size - this.nativeSize) : 1;

            InternalGain = this.frequency / Math.Pow(2, this.size + 1);
            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            sample = (sample + this.Y / 2) * (InternalGain);

            return sample;
        }
    }

    public class ChannelWifiImOrientation : ChannelBt
    {
        internal ChannelWifiImOrientation(int samplesPerFrame, int sampleSize, float frameInterval) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.ORIENTATION, Units.Orientation)
        {
            MinValue = -1.0;
            MaxValue = 1.0;

            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Unlike the BT orientation channel, the raw value is cast to int directly, with no
            // shift by 2^32 first.
            return (int)sample * Math.Pow(2, -30);
        }
    }

    public class ChannelWifiOrientationAccuracy : ChannelBt
    {
        internal ChannelWifiOrientationAccuracy(int samplesPerFrame, float frameInterval) :
            base(samplesPerFrame, 32, frameInterval, ChannelTypes.ACCURACY, Units.OrientationAccuracy)
        {
            MinValue = -1.0;
            MaxValue = 1.0;

            Gain = 1;
        }

        public override double GetScaledSample(double sample)
        {
            // Scales by 2^-13, as the BT accuracy channel does: 8192 gives 1.0.
            return (int)sample * Math.Pow(2, -13);
        }
    }

    class ChannelWifiRMS : ChannelBt
    {
        readonly float[] _MinRange = { 0, 0, 0, 0 };
        readonly float[] _MaxRange = { 0.012f, 0.012f, 0.0055f, 0.0055f };
        readonly float[] _SensitivityScaleFactor = { 150.0f, 150.0f, 300.0f, 300.0f };

        float InternalGain;

        internal ChannelWifiRMS(int samplesPerFrame, int sampleSize, float frameInterval, int range) :
            base(samplesPerFrame, sampleSize, frameInterval, ChannelTypes.RMS, Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
            Gain = _SensitivityScaleFactor[range];
        }

        public override double GetScaledSample(double sample)
        {
            // Same square root then volts conversion as ChannelBtRMS: 1000000 at range 2 gives
            // 0.050355 / 300 = 0.00016785.
            return (Math.Sqrt(sample) * 3.3 / 65535.0) / InternalGain;
        }
    }


}
