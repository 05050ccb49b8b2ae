namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// Receiver helpers shared by the RF sources: error texts and the data gathering
    /// configuration.
    /// </summary>
    internal static class TrignoUtils
    {
        internal enum ErrorCode
        {
            UnableToSendCommand
        }

        /// <summary>
        /// Indexed by (int)ErrorCode.
        /// </summary>
        internal static readonly string[] ErrorMessage =
        {
            "Unable to send command to the receiver."
        };

        /// <summary>
        /// Sends SET_DATA_GATHERING_CONFIGURATION and returns true when the receiver accepts it.
        /// Payload: byte 0 holds the flags (bit 0 2 Mbps RF bitrate, bit 1 sensor data enabled,
        /// bit 2 forced simulated data, bit 3 information mode, bit 4 reduced base transmit power,
        /// bit 5 reduced sensor transmit power), byte 1 the LED brightness in percent, then two
        /// bytes per slot: bit 7 analog power flip, bits 6..4 digital outputs 0..2, bits 1..0 the
        /// top of the 10-bit sample mode, then its low byte. For example, slot mode 1023 with no
        /// flags gives 03 FF.
        /// </summary>
        internal static bool SetDataGatheringConfiguration(bool rfBitrate2Mbps, bool sensorDataEnabled, bool forceSimulatedData, bool informationMode,
            bool baseLowPower, bool sensorLowPower, bool[] flip, bool[] bit0, bool[] bit1, bool[] bit2, int[] sampleMode, ref BaseComms comm, float ledBrightnessPercent = 1.0f)
        {
            var payload = new byte[2 + 2 * sampleMode.Length];
            payload[0] = (byte)((rfBitrate2Mbps ? 1 : 0) | (sensorDataEnabled ? 2 : 0) | (forceSimulatedData ? 4 : 0) |
                                (informationMode ? 8 : 0) | (baseLowPower ? 16 : 0) | (sensorLowPower ? 32 : 0));
            payload[1] = (byte)Math.Round(ledBrightnessPercent * 100);
            for (var slot = 0; slot < sampleMode.Length; slot++)
            {
                payload[2 + 2 * slot] = (byte)((flip[slot] ? 0x80 : 0) | (bit0[slot] ? 0x40 : 0) | (bit1[slot] ? 0x20 : 0) |
                                               (bit2[slot] ? 0x10 : 0) | ((sampleMode[slot] >> 8) & 0x03));
                payload[3 + 2 * slot] = (byte)sampleMode[slot];
            }

            if (comm.SendCommandWithReply(PACKET_TYPE.SET_DATA_GATHERING_CONFIGURATION, payload.Length, payload, out _) == BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                return true;
            ApiTrace.Message("{0} | Source: {1}", ErrorMessage[(int)ErrorCode.UnableToSendCommand], PACKET_TYPE.SET_DATA_GATHERING_CONFIGURATION);
            return false;
        }
    }
}
