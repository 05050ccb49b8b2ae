/*
 * Builds Trigno Link command packets, sends them over a BaseComms connection and decodes what
 * comes back. The commands cover the transmission-mode byte, ANT or BLE configuration dumps,
 * 40-entry BLE channel maps packed into 5 bytes and back, connecting and disconnecting ANT and BLE
 * sensors, and per-sensor BLE mode commands. Most methods first confirm the connection is a LINK
 * device and otherwise return false, an empty array or an error code. Multi-byte identifiers such
 * as sensor numbers, MAC addresses and base IDs are taken from BitConverter bytes, cut to length
 * and reversed so the most significant byte goes first. Methods that need a device outcome call
 * ReadFrame until a frame of the expected packet type arrives, and treat byte 0 of that frame as
 * the status, with 0 meaning success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Components;
using SolmeLix.Configurations;
using SolmeLix.Components.TrignoLink;
using static SolmeLix.Utils.TrignoConfiguration;

namespace SolmeLix.Utils.TrignoLink
{
    /// <summary>
    /// Static helpers with no state of their own; the caller supplies the connection on each call,
    /// so packets go out in the order the methods are called.
    /// </summary>
    class LinkUtils
    {
        /// <summary>
        /// Bit 0 is the least significant: GetBit(0x06, 1) and GetBit(0x06, 2) are true,
        /// GetBit(0x06, 0) is false.
        /// </summary>
        public static bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }

        /// <summary>
        /// Reads the Link's single configuration byte and maps it to a transmission mode. Returns
        /// false without sending anything for a non-LINK connection, and false after logging when
        /// the command fails.
        /// </summary>
        internal static bool GetTrignoLinkConfiguration(out TrignoConfiguration.LINK_TRANSMISSION_MODE mode, ref BaseComms linkComm)
        {
            int bytesExpected;

            byte[] configByte = new byte[1];
            // ANT is the result when neither BLE bit is set, and it is also the value left in mode
            // on every false return.
            mode = TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT;

            if (linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
            {
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.GET_LINK_CONFIGURATION, 0, configByte, out bytesExpected, true, true);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not acquire dongle status.");
                    return
                        false;
                }

                //Bit 0 is synchronized or unsynchronized.  Can't really do anything with that bit
                //Bit 1 is low data rate BLE or not, can ignore bit 2 which is high data rate
                if (GetBit(configByte[0], 1))
                {
                    mode = TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate;
                }

                // Checked after bit 1, so a byte with both bits set, such as 0x06, reports
                // BLE_High_Data_Rate.
                if (GetBit(configByte[0], 2))
                {
                    mode = TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_High_Data_Rate;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the byte that GetTrignoLinkConfiguration decodes and sends it as a 1-byte
        /// payload. For example, BLE_High_Data_Rate with unsynchronizedSensorData true gives 4 + 1
        /// = 5 (0b101), while ANT with false gives 0.
        /// </summary>
        internal static bool SetTrignoLinkConfiguration(TrignoConfiguration.LINK_TRANSMISSION_MODE mode, bool unsynchronizedSensorData, ref BaseComms linkComm)
        {
            int bytesExpected;

            if (!linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
                return false;

            byte[] configByte = new byte[1];
            //Bit 0 is synchronized or unsynchronized, can ignore
            //Bit 1 is low data rate BLE or not, Bit 0 would be ignored
            switch (mode)
            {
                case TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate:
                    // Adding 2 sets bit 1 because the byte starts at 0 and each value is added at
                    // most once, so no carry can reach another bit.
                    configByte[0] += 2;
                    break;
                case TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_High_Data_Rate:
                    configByte[0] += 4; //high data rate is bit 2  
                    break;

                //ANT is left as 0
                default:
                    break;
            }

            // Bit 0 carries the unsynchronized flag independently of the mode bits.
            if (unsynchronizedSensorData)
                configByte[0] += 1;

            if (linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
            {
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SET_LINK_CONFIGURATION, 1, configByte, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not acquire dongle status.");
                    return
                        false;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// mode is only an input that picks the request: ANT asks for the ANT configuration and any
        /// other mode asks for the BLE one. The reply is only logged; the caller learns nothing but
        /// whether the request succeeded.
        /// </summary>
        internal static bool GetConfiguration(TrignoConfiguration.LINK_TRANSMISSION_MODE mode, ref BaseComms linkComm)
        {
            int bytesExpected;

            if (!linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
                return false;

            byte[] configByte = new byte[40+14+2]; //40 bytes for the ANT configuration, 14 bytes for the BLE configuration, and the status response of 2 bytes.
            if (linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
            {
                if (mode == TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT)
                {
                    BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.GET_ANT_CONFIGURATION, 0, configByte, out bytesExpected);
                    if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire dongle status.");
                        return
                        false;
                    }
                }
                else
                {
                    BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.GET_BLE_CONFIGURATION, 0, configByte, out bytesExpected);
                    if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire dongle status.");
                        return
                        false;
                    }
                }

                // BitConverter.ToString writes all 56 buffer bytes as dash-separated hex pairs
                // such as 0A-FF-00, whatever the reply's length.
                ApiTrace.Message("Configuration: \n " + BitConverter.ToString(configByte));
                return true;
            }

            return false;
        }


        /// <summary>
        /// Packs 40 channel flags into the 5-byte map sent with SET_BLE_CHANNEL_MAP. channels[i]
        /// ends up as bit (39 - i) % 8 of byte (39 - i) / 8, so channels[0] is bit 7 of byte 4 and
        /// channels[39] is bit 0 of byte 0. Any other array length, or a non-LINK connection,
        /// returns false without sending.
        /// </summary>
        internal static bool SetBLEchannelMap(ref BaseComms linkComm, bool[] channels)
        {
            if (!linkComm.IsType(Trigno.TRIGNO_TYPE.LINK) || channels.Length != 40)
                return false;

            byte[] activeChannelFrequenciesArray = new byte[5];
            // aux counts down from 39 and is the overall bit position of the current channel; it
            // also selects the byte.
            int aux = 39;

            foreach (bool element in channels)
            {
                // Channels 0-7 fill byte 4, channels 8-15 fill byte 3, and so on down to byte 0.
                int arrayEntry = (aux / 8); //the sequence is encoded in reverse as 4 comes before 0 for example
                if (element)
                {
                    // Adding 1 sets the low bit; the shifts that follow move it up to its final
                    // position.
                    activeChannelFrequenciesArray[arrayEntry] = activeChannelFrequenciesArray[arrayEntry] += 1; //set bit position aux in the array
                }

                //because the byte is being read in reverse, the position of the bit changes (0,1,6,7, 2,3,4,5), you need to avoid shifting every time one is completed
                if (aux % 8 != 0)
                { //shift the number after each 8 frequency choices
                    // Each byte is shifted seven times, after the flags at aux % 8 = 7 down to 1
                    // but not after aux % 8 = 0. The first flag written to a byte therefore ends
                    // at bit 7 and the last stays at bit 0. Example: channels 0 and 7 true and 1-6
                    // false give byte 4 = 0b10000001.
                    activeChannelFrequenciesArray[arrayEntry] = (byte)(activeChannelFrequenciesArray[arrayEntry] << 1);
                }
                aux--;
            }

            //Sends the command to the base unit with the frequency values to use
            BaseComms.SEND_COMMAND_RESULT result;
            int bytesExpected;

            byte[] outputBuffer = new byte[5]; //5 because the channel map is 40 bits, i.e. 5 bytes
            // A separate copy goes to the command, so the encoded map is still available for the
            // comparison after the call returns.
            activeChannelFrequenciesArray.CopyTo(outputBuffer, 0);

            result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SET_BLE_CHANNEL_MAP, 5, outputBuffer, out bytesExpected);
            if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
            {
                ApiTrace.Message("Invalid BLE channel map. Could not set the radio frequencies used to transfer BLE data on Trigno Link.");
                return false;
            }

            // True only when outputBuffer still equals the encoded map once the command has
            // returned.
            return outputBuffer.SequenceEqual(activeChannelFrequenciesArray);
        }


        /// <summary>
        /// Undoes SetBLEchannelMap's packing. Bits are read from byte 0 bit 0 upward into indices
        /// 0-39 and the array is then reversed, so index i again comes from overall bit 39 - i and
        /// byte 4 bit 7 becomes index 0. Returns an empty array for a non-LINK connection.
        /// </summary>
        internal static bool[] GetBLEchannelMap(ref BaseComms linkComm)
        {
            if (!linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
                return new bool[0];
            bool[] activeFrequenciesArray = new bool[40];

            byte[] activeChannelFrequenciesArray = new byte[5];
            int bytesExpected;

            BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.GET_BLE_CHANNEL_MAP, 0, activeChannelFrequenciesArray, out bytesExpected);
            // A failed command is only logged; decoding still runs on whatever the buffer holds.
            if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                ApiTrace.Message("Error. Could not get the radio frequencies used to transfer BLE data on Trigno Link.");

            int aux = 0;
            foreach (byte c in activeChannelFrequenciesArray)
            {
                for (int i = 0; i < 8; i++)
                {
                    activeFrequenciesArray[aux] = GetBit(c, i);
                    aux++;
                }
            }
            // Without this reversal, index 0 would hold byte 0 bit 0 rather than the channel that
            // SetBLEchannelMap stores at bit 39.
            Array.Reverse(activeFrequenciesArray);

            return activeFrequenciesArray;
        }

        /// <summary>
        /// Sends one of four fixed 5-byte channel maps in the same layout SetBLEchannelMap
        /// produces. An unlisted set returns false before anything is sent. Success here is just
        /// the command result, with no comparison of the map afterwards.
        /// </summary>
        internal static bool SetBLEFrequencySet(ref BaseComms linkComm, FREQUENCY_SETS set)
        {
            byte[] setListValues = new byte[5];
            switch (set)
            {
                case TrignoConfiguration.FREQUENCY_SETS.A:
                    setListValues = new byte[] { 0b_00000000, 0b_11111111, 0b_00011111, 0b_11111100, 0b_00000000 };
                    break;

                case TrignoConfiguration.FREQUENCY_SETS.B:
                    setListValues = new byte[] { 0b_00000000, 0b_01000000, 0b_11110000, 0b_11111111, 0b_00011111 };
                    break;

                case TrignoConfiguration.FREQUENCY_SETS.C:
                    setListValues = new byte[] { 0b_11111111, 0b_11111111, 0b_00000011, 0b_00000000, 0b_00000000 };
                    break;

                case TrignoConfiguration.FREQUENCY_SETS.D:
                    setListValues = new byte[] { 0b_11000000, 0b_11111111, 0b_11111111, 0b_00000001, 0b_00000000 };
                    break;

                default:
                    return false;
            }

            //Sends the command to the base unit with the frequency values to use
            BaseComms.SEND_COMMAND_RESULT result;
            int bytesExpected;

            result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SET_BLE_CHANNEL_MAP, 5, setListValues, out bytesExpected);
            if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
            {
                ApiTrace.Message("Invalid BLE channel map. Could not set the radio frequencies used to transfer BLE data on Trigno Link.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Connects one sensor and returns an int. It returns CONNECT_RESULT.ERROR for a non-LINK
        /// connection, a failed command or an unhandled sensor type, and CONNECT_RESULT.OK once an
        /// ANT command succeeds. For BLE sensors it returns the raw status byte from the
        /// connection-result frame, which the log treats as established when it is 0.
        /// </summary>
        internal static int SelectSensor(SensorTrignoLink sensor, ref BaseComms linkComm)
        {
            if (!linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
                return (int)Sensor.CONNECT_RESULT.ERROR;

            byte[] inputBuffer;
            int bytesExpected;
            if (sensor is SensorTrignoLinkANT)
            {
                // ANT payload is the device type, then the two low-order bytes of the sensor
                // number with the high byte first. On a little-endian host, SensorNumber 0x1234
                // gives bytes starting 34-12, which are kept as 34-12 and reversed to 12-34, so
                // the payload is [type, 0x12, 0x34].
                inputBuffer = new byte[3];
                inputBuffer[0] = (byte) (sensor as SensorTrignoLinkANT).DeviceType;
                byte[] sensorId = BitConverter.GetBytes((sensor as SensorTrignoLinkANT).SensorNumber);
                Array.Resize(ref sensorId, 2);
                Array.Reverse(sensorId);
                Buffer.BlockCopy(sensorId, 0, inputBuffer, 1, sensorId.Length);
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.CONFIGURE_ANT, 3, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Invalid ANT sensor configuration, could not select sensor.");
                    return (int)Sensor.CONNECT_RESULT.ERROR;
                }
                return (int) Sensor.CONNECT_RESULT.OK;
            }
            else if (sensor is SensorTrignoLinkBT)
            {
                // BLE payload puts the connection interval from the sensor's configuration at byte
                // 0, the 6-byte MAC with the high byte first at bytes 1-6, and the device type at
                // byte 7.
                inputBuffer = new byte[6 + 1 + 1]; //8 input buffer size
                inputBuffer[0] = sensor.Configuration.BT_ConnectionInterval; //1
                byte[] macAddress = BitConverter.GetBytes((sensor as SensorTrignoLinkBT).MACAddress);
                Array.Resize(ref macAddress, 6);
                Array.Reverse(macAddress);
                Buffer.BlockCopy(macAddress, 0, inputBuffer, 1, 6);
                inputBuffer[7] = (byte)(sensor as SensorTrignoLinkBT).DeviceType;
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.CONNECT_TO_BLE_SENSOR, 8, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Invalid BLE sensor configuration, could not select sensor.");
                    return (int)Sensor.CONNECT_RESULT.ERROR;
                }

                // After the connect command is accepted, frames are read until
                // BLE_CONNECTION_RESULT arrives, and byte 0 of that frame becomes the return
                // value.
                bool readingFrames = true;
                byte[] outputBuffer = new byte[38];

                while (readingFrames) {
                    var packetType = new PACKET_TYPE();
                    if (linkComm.ReadFrame(out packetType, out bytesExpected, outputBuffer) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Error reading frame, data collection stopping for Trigno Link unit.");
                        // A read failure ends the loop, but packetType is still checked below, and
                        // the method then returns whatever byte 0 holds.
                        readingFrames = false;
                    }

                    if (packetType == PACKET_TYPE.BLE_CONNECTION_RESULT)
                    {
                        if (outputBuffer[0] == 0)
                        {
                            ApiTrace.Message($"Sensor {sensor.Id} connection ESTABLISHED");
                        }
                        else
                            ApiTrace.Message($"Sensor {sensor.Id} connection FAILED TO ESTABLISH, return code: {outputBuffer[0]}");
                        readingFrames = false;
                    }
                }

                return (int)outputBuffer[0];
            }
            return (int)Sensor.CONNECT_RESULT.ERROR;
        }

        /// <summary>
        /// Mirrors SelectSensor. ANT sensors get the same 3-byte payload with REMOVE_ANT_SENSOR,
        /// and BLE sensors get only their 6-byte MAC, with no interval or type, through
        /// DISCONNECT_FROM_BLE_SENSOR. No result frame is awaited. Returns false for a non-LINK
        /// connection, a failed command or any other sensor type.
        /// </summary>
        internal static bool DeselectSensor(SensorTrignoLink sensor, ref BaseComms linkComm)
        {
            if (!linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
                return false;

            byte[] inputBuffer;
            int bytesExpected;
            if (sensor is SensorTrignoLinkANT)
            {
                inputBuffer = new byte[3];
                inputBuffer[0] = (byte)(sensor as SensorTrignoLinkANT).DeviceType;
                byte[] sensorId = BitConverter.GetBytes((sensor as SensorTrignoLinkANT).SensorNumber);
                Array.Resize(ref sensorId, 2);
                Array.Reverse(sensorId);
                Buffer.BlockCopy(sensorId, 0, inputBuffer, 1, sensorId.Length);
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.REMOVE_ANT_SENSOR, 3, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Invalid ANT sensor, could not reset sensor state.");
                    return false;
                }
                return true;
            }
            else if (sensor is SensorTrignoLinkBT)
            {
                inputBuffer = new byte[6];
                byte[] macAddress = BitConverter.GetBytes((sensor as SensorTrignoLinkBT).MACAddress);
                Array.Resize(ref macAddress, 6);
                Array.Reverse(macAddress);
                Buffer.BlockCopy(macAddress, 0, inputBuffer, 0, macAddress.Length);
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.DISCONNECT_FROM_BLE_SENSOR, 6, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Invalid BLE sensor, could not reset sensor state.");
                    return false;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the 7-byte CONFIGURE_AVANTI_BOARD payload: a 24-bit value with the high byte
        /// first, then a, b, c and d as one byte each. A non-LINK connection is skipped without any
        /// message, and a failed command is only logged, since nothing is returned.
        /// </summary>
        internal static void SetTrignoFrequencies(ref BaseComms linkComm, int baseId, int a, int b, int c, int d, bool isCentro = false)
        {
            if (!linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
                return;

            byte[] inputBuffer = new byte[7];
            int bytesExpected;

            int sensorSet = 15790320;// default TrignoSensorSetBase = 15790320;

            // isCentro only changes which offset is added to baseId.
            if (isCentro)
            {
                sensorSet = 14737632;// default TrignoCentroSensorSetBase = 14737632;
            }

            // Only the low three bytes of the sum survive the resize, so anything above 24 bits is
            // dropped; on a little-endian host a sum of 0x00ABCDEF is sent as AB-CD-EF.
            byte[] baseIdBytes = BitConverter.GetBytes(baseId + sensorSet);
            //Convert to Network Byte Order.
            Array.Resize(ref baseIdBytes, 3);
            Array.Reverse(baseIdBytes);
            Buffer.BlockCopy(baseIdBytes, 0, inputBuffer, 0, 3);
            // Each of a-d is cast to byte, so values above 255 keep only their low 8 bits; for
            // example, 260 becomes 4.
            inputBuffer[3] = (byte)a;
            inputBuffer[4] = (byte)b;
            inputBuffer[5] = (byte)c;
            inputBuffer[6] = (byte)d;


            BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.CONFIGURE_AVANTI_BOARD, 7, inputBuffer, out bytesExpected);
            if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                ApiTrace.Message("Was unable to set the synchronize the Link with Trigno");
        }

        //Used for setting operating mode of BT sensors.
        internal static bool SendBLECommand(ref BaseComms linkComm, SensorTrignoLinkBT btSensor)
        {
            // Every command here uses the same 7-byte SEND_COMMAND_TO_BLE_SENSOR layout, with a
            // command code at byte 0 and the MAC, high byte first, at bytes 1-6. Returns true only
            // when the last command of a sequence gets status 0. A non-LINK connection, a send
            // failure, an unhandled sensor type or a nonzero final status returns false.
            if (!linkComm.IsType(Trigno.TRIGNO_TYPE.LINK))
                return false;


            byte[] inputBuffer = new byte[7];
            int bytesExpected;
            // VO2 sensors get four commands in order: vent size, mask size, calibration volume,
            // then exit calibration. With MemoryLock set, the whole sequence is skipped. Each code
            // is the setting's numeric value plus a base, so a VentSize of 2 sends 0x07.
            if (btSensor is SensorTrignoLinkVO2 && !btSensor.Properties.MemoryLock)
            {
                byte[] macAddress = BitConverter.GetBytes((btSensor as SensorTrignoLinkVO2).MACAddress); //6th byte
                Array.Resize(ref macAddress, 6);
                Array.Reverse(macAddress);
                //MAC_Address
                Buffer.BlockCopy(macAddress, 0, inputBuffer, 1, macAddress.Length);
                //Vent size command,
                Buffer.BlockCopy(new byte[] { (byte)((byte)(btSensor as SensorTrignoLinkVO2).VentSize + 0x05) }, 0, inputBuffer, 0, 1);
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 7, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }

                // Waits for the BLE_COMMAND_RESULT frame. The loop ends only when that frame type
                // arrives; a failed read is logged and reading goes on. A nonzero status is
                // logged, but the next command is still sent.
                bool readingFrames = true;
                byte[] outputBuffer = new byte[7];

                while (readingFrames)
                {
                    var packetType = new PACKET_TYPE();
                    if (linkComm.ReadFrame(out packetType, out bytesExpected, outputBuffer) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                    }

                    if (packetType == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (outputBuffer[0] == 0)
                            readingFrames = false;
                        else
                        {
                            ApiTrace.Message($"Trigno Link sensor \"{btSensor.MACAddress}\" mode not changed.");
                            readingFrames = false;
                        }
                    }
                }



                //Mask Command
                Buffer.BlockCopy(new byte[] { (byte)((byte)(btSensor as SensorTrignoLinkVO2).MaskSize + 0x0A) }, 0, inputBuffer, 0, 1);
                // Only byte 0 changes between the VO2 commands; bytes 1-6 still hold the MAC
                // written above.
                result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 7, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                readingFrames = true;
                outputBuffer = new byte[7];
                while (readingFrames)
                {
                    var packetType = new PACKET_TYPE();
                    if (linkComm.ReadFrame(out packetType, out bytesExpected, outputBuffer) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                    }

                    if (packetType == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (outputBuffer[0] == 0)
                            readingFrames = false;
                        else
                        {
                            ApiTrace.Message($"Trigno Link sensor \"{btSensor.MACAddress}\" mode not changed.");
                            readingFrames = false;
                        }
                    }
                }

                //Calibration Command
                Buffer.BlockCopy(new byte[] { (byte)((byte)(btSensor as SensorTrignoLinkVO2).CalibrationVolume + 0x0F) }, 0, inputBuffer, 0, 1);
                result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 7, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                readingFrames = true;
                outputBuffer = new byte[7];
                while (readingFrames)
                {
                    var packetType = new PACKET_TYPE();
                    if (linkComm.ReadFrame(out packetType, out bytesExpected, outputBuffer) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                    }

                    if (packetType == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (outputBuffer[0] == 0)
                            readingFrames = false;
                        else
                        {
                            ApiTrace.Message($"Trigno Link sensor \"{btSensor.MACAddress}\" mode not changed.");
                            readingFrames = false;
                        }
                    }
                }

                //Exit Calibration Mode
                Buffer.BlockCopy(new byte[] { 0x20 }, 0, inputBuffer, 0, 1);
                // The 0x20 code written just above is fixed rather than taken from a sensor
                // setting, and its status alone decides the VO2 result.
                result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 7, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }
                readingFrames = true;
                outputBuffer = new byte[7];
                while (readingFrames)
                {
                    var packetType = new PACKET_TYPE();
                    if (linkComm.ReadFrame(out packetType, out bytesExpected, outputBuffer) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                    }

                    if (packetType == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        // A nonzero status here leaves the loop and falls through to the type
                        // checks below, ending in false for a sensor that matches none of them.
                        if (outputBuffer[0] == 0)
                            return true;
                        else
                        {
                            ApiTrace.Message($"Trigno Link sensor \"{btSensor.MACAddress}\" mode not changed.");
                            readingFrames = false;
                        }
                    }
                }
            }

            // This is not an else branch, so a VO2 sensor that falls through also reaches these
            // checks. Moticon and Moxy sensors get a single command whose code is the sensor's
            // LinkMode.
            if (btSensor is SensorTrignoLinkMoticon || btSensor is SensorTrignoLinkMoxyBT)
            {
                byte[] macAddress = BitConverter.GetBytes(btSensor.MACAddress);
                Array.Resize(ref macAddress, 6);
                Array.Reverse(macAddress);
                Buffer.BlockCopy(macAddress, 0, inputBuffer, 1, macAddress.Length);
                Buffer.BlockCopy(new byte[] { btSensor.LinkMode }, 0, inputBuffer, 0, 1);
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 7, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }

                bool readingFrames = true;
                byte[] outputBuffer = new byte[7];
                while (readingFrames)
                {
                    var packetType = new PACKET_TYPE();

                    if (linkComm.ReadFrame(out packetType, out bytesExpected, outputBuffer) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                    }

                    if (packetType == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (outputBuffer[0] == 0)
                            return true;
                        else
                        {
                            ApiTrace.Message($"Trigno Link sensor \"{btSensor.MACAddress}\" mode not changed.");
                            readingFrames = false;
                        }
                    }
                }
            }
            else if (btSensor is SensorTrignoLinkAvanti)
            {
                // Avanti sensors get their Mode as the code, then ZERO_COMMAND. A nonzero status
                // on the mode command is logged and zeroing is still sent, so the return value
                // reflects the zeroing status only.
                byte[] macAddress = BitConverter.GetBytes((btSensor as SensorTrignoLinkAvanti).MACAddress);
                Array.Resize(ref macAddress, 6);
                Array.Reverse(macAddress);
                Buffer.BlockCopy(macAddress, 0, inputBuffer, 1, macAddress.Length);
                Buffer.BlockCopy(new byte[] { (byte)(int)(btSensor as SensorTrignoLinkAvanti).Mode }, 0, inputBuffer, 0, 1);
                BaseComms.SEND_COMMAND_RESULT result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 7, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }

                bool readingFrames = true;
                byte[] outputBuffer = new byte[7];
                while (readingFrames)
                {
                    var packetType = new PACKET_TYPE();
                    if (linkComm.ReadFrame(out packetType, out bytesExpected, outputBuffer) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                    }

                    if (packetType == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (outputBuffer[0] == 0)
                        {
                            readingFrames = false;
                        }

                        else
                        {
                            ApiTrace.Message($"Trigno Link sensor \"{btSensor.MACAddress}\" mode not changed.");
                            readingFrames = false;
                        }
                    }
                }

                //Zeroing
                inputBuffer = new byte[7];
                // A fresh buffer is built for the zero command, repeating the same MAC layout.
                macAddress = BitConverter.GetBytes((btSensor as SensorTrignoLinkAvanti).MACAddress);
                Array.Resize(ref macAddress, 6);
                Array.Reverse(macAddress);
                Buffer.BlockCopy(macAddress, 0, inputBuffer, 1, macAddress.Length);
                Buffer.BlockCopy(new byte[] { (byte)(int)SensorTrignoLinkAvanti.AvantiMode.ZERO_COMMAND }, 0, inputBuffer, 0, 1);
                result = linkComm.SendCommandWithReply(Trigno.PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 7, inputBuffer, out bytesExpected);
                if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message("Could not send command to BLE sensor.");
                    return false;
                }

                readingFrames = true;
                outputBuffer = new byte[7];
                while (readingFrames)
                {
                    var packetType = new PACKET_TYPE();
                    if (linkComm.ReadFrame(out packetType, out bytesExpected, outputBuffer) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Trigno Link sensor mode not changed properly.");
                    }

                    if (packetType == PACKET_TYPE.BLE_COMMAND_RESULT)
                    {
                        if (outputBuffer[0] == 0)
                        {
                            return true;
                        }
                        else
                        {
                            ApiTrace.Message($"Trigno Link sensor \"{btSensor.MACAddress}\" mode not changed.");
                            readingFrames = false;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends a zero command to every Moticon sensor in components through linkComms at the
        /// component's DeviceIdx, without waiting for a reply. The code is 0x00 for a left insole
        /// and 0x01 for a right one. Any other device type, or a failed send, returns false at
        /// once, leaving later components unsent while earlier ones have already gone out. Other
        /// components are skipped, so an array with no Moticon sensors returns true.
        /// </summary>
        internal static bool ZeroBLESensors(ref BaseComms[] linkComms, SensorTrignoLink[] components)
        {
            byte[] inputBuffer;
            foreach (var component in components)
            {
                if (component is SensorTrignoLinkBT && component is SensorTrignoLinkMoticon)
                {
                    inputBuffer = new byte[7];
                    byte[] macAddress = BitConverter.GetBytes((component as SensorTrignoLinkMoticon).MACAddress);
                    Array.Resize(ref macAddress, 6);
                    Array.Reverse(macAddress);
                    Buffer.BlockCopy(macAddress, 0, inputBuffer, 1, macAddress.Length);
                    if ((component as SensorTrignoLinkMoticon).DeviceType == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR)
                    {
                        Buffer.BlockCopy(new byte[] { 0x00 }, 0, inputBuffer, 0, 1);
                    }
                    else if ((component as SensorTrignoLinkMoticon).DeviceType == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR)
                    {
                        Buffer.BlockCopy(new byte[] { 0x01 }, 0, inputBuffer, 0, 1);
                    }
                    else
                        return false;
                    BaseComms.SEND_COMMAND_RESULT result = linkComms[component.DeviceIdx].SendCommand(Trigno.PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 7, inputBuffer);
                    if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Could not send command to BLE sensor.");
                        return false;
                    }
                }
            }
            return true;
        }

    }

    /// <summary>
    /// Component configuration for Trigno Link; the constructor tags it with ConfigType.TrignoLink
    /// through the base class.
    /// </summary>
    public class TrignoLinkCompConfig : ComponentConfig
    {

        /// <summary>
        /// Specify the Bluetooth Low Energy (BLE) connection interval. Default 0x14 or 20
        /// </summary>
        public byte BT_ConnectionInterval = 0x14;

        public TrignoLinkCompConfig() : base(ConfigType.TrignoLink) { }

    }
}
