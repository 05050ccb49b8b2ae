/*
 * Converts raw offset-binary EMG counts to volts by dividing by a sensitivity factor picked by
 * range. It also sets the channel's value limits from per-range tables.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Wifi
{
    internal class ChannelWifiEMG : ChannelWifi
    {
        private float InternalGain;
        private readonly float[] _MinRange = new float[4] { -12000.0f / 1000000, -12000.0f / 1000000, -5500.0f / 1000000, -5500.0f / 1000000 };
        private readonly float[] _MaxRange = new float[4] { 12000.0f / 1000000, 12000.0f / 1000000, 5500.0f / 1000000, 5500.0f / 1000000 };
        private readonly float[] _SensitivityScaleFactor = new float[4] { 150.0f, 150.0f, 300.0f, 300.0f };

        /// <summary>
        /// The range indexes all three tables, so it must be 0 to 3. This constructor leaves the
        /// public Gain at 0.
        /// </summary>
        internal ChannelWifiEMG(int samplesPerFrame, int sampleSize, float frameInterval, int range)
            : base(samplesPerFrame,
                sampleSize,
                frameInterval,
                ChannelTypes.EMG,
                Units.VOLTS)
        {
            InternalGain = _SensitivityScaleFactor[range];
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
        }

        internal ChannelWifiEMG(int samplesPerFrame, int sampleSize, float frameInterval, int range, int type)
            : base(samplesPerFrame,
                sampleSize,
                frameInterval,
                ChannelTypes.EMG,
                Units.VOLTS)
        {
            // Type 30 uses a gain of 1, but the value limits still come from the range tables.
            if (type == 30)
            {
                InternalGain = 1;
                Gain = 1;
            }
            else
            {
                InternalGain = _SensitivityScaleFactor[range];
                Gain = _SensitivityScaleFactor[range];
            }
            MinValue = _MinRange[range];
            MaxValue = _MaxRange[range];
        }

        /// <summary>
        /// Example: range 2 (factor 300) maps raw 0x8000 + 3000 to 3000 × 3.3/65535 ≈ 0.15106 V,
        /// then / 300 ≈ 0.000504 V.
        /// </summary>
        public override double GetScaledSample(double sample)
        {
            //conversion from offset binary to 2's complement with proper
            //forward running zero order hold channels per frame
            return (short)(sample - 0x8000)  //convert from offset to
                                             //2's complement format
                *
                (3.3 / 0xFFFF)          //scale from number of counts to a voltage
                /
                InternalGain;           //scale for different range inputs
        }
    }
}
