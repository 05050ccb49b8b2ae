namespace SolmeLix.Utils
{
    /// <summary>
    /// Receiver settings shared by the RF and Link sources. Callers import it with
    /// `using static SolmeLix.Utils.TrignoConfiguration;`.
    /// </summary>
    public static class TrignoConfiguration
    {
        /// <summary>
        /// The four named sets are the base frequency sets A to D. CUSTOM is any other set,
        /// OPTIMIZED a set the receiver picks, UNKNOWN a set that could not be read.
        /// </summary>
        public enum FREQUENCY_SETS
        {
            A,
            B,
            C,
            D,
            CUSTOM,
            OPTIMIZED,
            UNKNOWN
        }

        /// <summary>
        /// Values start at 1 because the Link's flash keeps the mode in one byte where 0 and 255
        /// mean "not stored" (LinkSensorMemoryManager.GetLinkMode).
        /// </summary>
        public enum LINK_TRANSMISSION_MODE
        {
            ANT = 1,
            BLE,
            BLE_Low_Data_Rate,
            BLE_High_Data_Rate
        }

        /// <summary>
        /// The video sync output rates the receiver offers (37, 74 or 148 Hz, see
        /// AeroBase.SetSyncOutput). The value is the rate in Hz and is the byte sent to the
        /// receiver.
        /// </summary>
        public enum VIDEO_SYNC_FREQUENCY : byte
        {
            DISABLED = 0,
            FREQUENCY_37_HZ = 37,
            FREQUENCY_74_HZ = 74,
            FREQUENCY_148_HZ = 148
        }

        /// <summary>
        /// One entry of the 64-entry analog output (DAC) table: the slot and byte offset of the
        /// sample in the frame, its size code, whether every other sample is skipped and whether
        /// samples are signed.
        /// </summary>
        public struct DAC_CHANNEL_CONFIGURATION_CONTROL
        {
            public int slot;
            public int offset;
            public int sampleSize;
            public bool sampleSkip;
            public bool signedSamples;
        }

        /// <summary>
        /// Event marker (push button) settings of a receiver.
        /// </summary>
        public class EventMarkerSettings
        {
        }
    }
}
