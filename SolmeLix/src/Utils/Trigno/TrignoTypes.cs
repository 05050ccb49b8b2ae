namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// Fixed payload lengths of the packet types whose layout the callers read or write. Every
    /// other type has a variable length.
    /// </summary>
    internal static class TrignoTypes
    {
        /// <summary>
        /// Returns the payload length of a packet type on the given receiver, or -1 when the
        /// length varies. Frame lengths are the bytes their readers in TrignoRfDataSource index;
        /// a Lite's battery frame covers its 8 slots, a base's or Centro's 32.
        /// </summary>
        public static int GetLengthOfType(TRIGNO_TYPE type, PACKET_TYPE packet)
        {
            switch (packet)
            {
                case PACKET_TYPE.SET_TRIGGER_CONFIGURATION:
                    return 22;
                case PACKET_TYPE.SET_WIRED_ANALOG_CHANNEL_CONFIGURATION:
                    return 19;
                case PACKET_TYPE.START_TRIGGER_INFO:
                case PACKET_TYPE.STOP_TRIGGER_INFO:
                    return 4;
                case PACKET_TYPE.DROPPED_FRAME:
                    return 6;
                case PACKET_TYPE.SENSOR_PAIRED_RESPONSE:
                    return 7;
                case PACKET_TYPE.SENSOR_INFORMATION:
                    return 34;
                case PACKET_TYPE.BATTERY:
                    return type == TRIGNO_TYPE.LITE ? 8 : 20;
                default:
                    return -1;
            }
        }
    }
}
