/*
 * Wraps Centro commands sent over a BaseComms link: listing microcontrollers, querying the mode,
 * uploading and deleting files, running firmware updates, resetting, and sending trigger settings.
 * Each helper builds a fixed-layout request buffer and sends it with SendCommandWithReplyCentro or
 * SendCommand. The reply is then read back from the same ref buffer, usually with byte 0 as an
 * ACKNOWLEDGMENT_CODE. Firmware work spans several calls: AddFileToCentroMemory stores an image,
 * UpdateFirmware starts the update and polls ASYNC_FW_UPDATE_STATUS frames, and GetCurrentMode in
 * recovery mode can hand a pending update to FinishFirmwareUpdate. Long operations raise the
 * timeouts to ten seconds and set them back to one second before returning.
 */
using SolmeLix.Utils.Trigno;

using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System;
using System.IO;
using System.Threading;

namespace SolmeLix.Utils.TrignoCentro
{
    internal static class TrignoCentroUtils
    {
        internal class CentroMicrocontroller
        {
            /// <summary>
            /// Byte values follow declaration order, so INTERNAL_MASTER_RADIO is 0 and LINK is 9;
            /// the constructor casts the raw role byte without range checking, so unlisted values
            /// survive as plain numbers.
            /// </summary>
            public enum Role : byte
            {
                INTERNAL_MASTER_RADIO = 0,
                INTERNAL_SERVANT_RADIO_1,
                INTERNAL_SERVANT_RADIO_2,
                INTERNAL_SERVANT_RADIO_3,
                EXTERNAL_SERVANT_RADIO_0,
                EXTERNAL_SERVANT_RADIO_1,
                EXTERNAL_SERVANT_RADIO_2,
                EXTERNAL_SERVANT_RADIO_3,
                DAIO,
                LINK
            }

            /// <summary>
            /// DFU and UNKNOWN sit apart at 254 and 255; any other unlisted state byte is kept as
            /// an unnamed value by the cast in the constructor.
            /// </summary>
            internal enum DeviceState : byte
            {
                BOOT = 0,
                IDLE = 1,
                PAIRING = 2,
                DATA_COLLECTION_ACQUIRING_SYNC = 3,
                DATA_COLLECTION_SYNCED = 4,
                DATA_COLLECTION_SYNC_LOST = 5,
                TEST = 6,
                ERROR = 7,
                DFU = 254,
                UNKNOWN = 255,
            }

            internal Role mRole;
            internal DeviceState mDeviceState;
            private byte AuxiliaryInfo = 0;
            internal byte[] SerialNumber = new byte[16];
            internal byte[] ApplicationVersion = new byte[2];
            private byte[] BootloaderVersion = new byte[2];

            /// <summary>
            /// Parses one 23-byte record: role at byte 0, 16-byte serial at 1, two-byte application
            /// version at 17, two-byte bootloader version at 19, state at 21 and auxiliary byte at
            /// 22. A shorter deviceInfo makes Array.Copy or the index reads throw.
            /// </summary>
            internal CentroMicrocontroller(byte[] deviceInfo)
            {
                mRole = (Role)deviceInfo[0];
                Array.Copy(deviceInfo, 1, SerialNumber, 0, 16);
                Array.Copy(deviceInfo, 17, ApplicationVersion, 0, 2);
                Array.Copy(deviceInfo, 19, BootloaderVersion, 0, 2);
                mDeviceState = (DeviceState)deviceInfo[21];
                AuxiliaryInfo = deviceInfo[22];
            }
        }

        /// <summary>
        /// Sends an empty request allowing up to 2041 reply bytes. The reply is a count byte
        /// followed by that many 23-byte records, with record i at 23*i+1; a count of 2 puts
        /// records at bytes 1-23 and 24-46. A failed send or a zero count yields an empty array,
        /// never null.
        /// </summary>
        internal static CentroMicrocontroller[] GetListOfMicrocontrollers(ref BaseComms centroComm)
        {
            byte[] data = new byte[0];
            if (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.GET_LIST_OF_MICROCONTROLLERS, ref data, 2041, out _) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
            {
                return new CentroMicrocontroller[0];
            }
            else
            {
                if (data[0] > 0)
                {
                    CentroMicrocontroller[] deviceInfoList = new CentroMicrocontroller[data[0]];
                    for (int i = 0; i < data[0]; i++)
                    {
                        // Each record is copied into its own buffer so the constructor can read it
                        // from offset 0.
                        byte[] info = new byte[23];
                        Array.Copy(data, 23 * i + 1, info, 0, 23);
                        deviceInfoList[i] = new CentroMicrocontroller(info);
                    }
                    return deviceInfoList;
                }
                else
                {
                    return new CentroMicrocontroller[0];
                }
            }
        }
        /// <summary>
        /// Mode codes carried in byte 0 of the GET_MODE reply; GetCurrentMode casts that byte
        /// without checking that it is listed.
        /// </summary>
        internal enum CENTRO_STATE : byte
        {
            UNKNOWN = 0,
            IDLE = 1,
            BOARD_LEVEL_TEST = 2,
            DATA_STREAMING = 3,
            FILE_STREAMING = 4,
            PAIRING = 5,
            FW_UPDATE = 6,
            SENSOR_UPDATE = 7,
            WIRELESS_BEACONS = 8,
            ERROR = 9,
            FW_UPDATE_ERROR = 10
        }

        /// <summary>
        /// Sends GET_MODE expecting two bytes: byte 0 is the mode and, for ERROR, byte 1 is a
        /// CENTRO_ERROR_DESCRIPTOR. In recovery mode a FW_UPDATE_STATE result hands control to
        /// FinishFirmwareUpdate, and the method returns FW_UPDATE_ERROR. A failed final send yields
        /// UNKNOWN; otherwise the mode byte is returned, ERROR included, after logging.
        /// </summary>
        internal static CENTRO_STATE GetCurrentMode(ref BaseComms centroComm, bool printState = true, bool recoveryMode = false)
        {
            byte[] data = new byte[0];

            // Currently a delay of 1 seconds between boot from DFU mode and sending GET_MODE command to prevent timeout issue
            Thread.Sleep(1000);

            BaseComms.SEND_COMMAND_RESULT result = centroComm.SendCommandWithReplyCentro(PACKET_TYPE.GET_MODE, ref data, 2, out _);
            // Runs only when recoveryMode is true, and the last attempt's result replaces the
            // first one for the checks below. A SUCCESS does not end the loop, so all 20 attempts
            // run unless a firmware-update state is reported.
            for (int i = 0; i < 20 && recoveryMode; i++)
            {
                result = centroComm.SendCommandWithReplyCentro(PACKET_TYPE.GET_MODE, ref data, 2, out _, false, false, false, recoveryMode);
                if (result == BaseComms.SEND_COMMAND_RESULT.FW_UPDATE_STATE)
                {
                    try
                    {
                        FinishFirmwareUpdate(ref centroComm);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    // Reached whether FinishFirmwareUpdate returned true or false; only its
                    // exceptions take a different path, out to the caller.
                    return CENTRO_STATE.FW_UPDATE_ERROR;
                }
            }
            if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                return CENTRO_STATE.UNKNOWN;
            else if (data[0] == (byte)CENTRO_STATE.ERROR)
            {
                // The descriptor name is logged with underscores turned into spaces, so
                // NO_VALID_APPLICATION prints as "NO VALID APPLICATION".
                ApiTrace.Message("Centro Mode is currently in an ERROR state: {0} ", ((CENTRO_ERROR_DESCRIPTOR)data[1]).ToString().Replace('_', ' '));
            }
            else if (printState)
            {
                ApiTrace.Message($"Centro state: {(CENTRO_STATE)data[0]}");
            }
            return (CENTRO_STATE)data[0];
        }

        internal enum CENTRO_ERROR_DESCRIPTOR : byte
        {
            NONE = 0,
            NO_VALID_APPLICATION,
            CONNECTED_DEVICE_INDICATES_ERROR_STATE,
            NO_SYSTEM_SERIAL_NUMBER_DETECTED
        }

        /// <summary>
        /// Drains ASYNC_FW_UPDATE_STATUS frames for an update already under way. In each status
        /// frame, byte 16 is the progress value and byte 17 the outcome: 0 running, 1 finished, 2
        /// failed. Returns true on 1 and false on 2, both after restoring one-second timeouts.
        /// Frames of other types, and other outcome values, are read and ignored. Throws once the
        /// shared stall counter reaches 50.
        /// </summary>
        private static bool FinishFirmwareUpdate(ref BaseComms centroComm)
        {
            byte[] response = new byte[145];
            PACKET_TYPE currentResponseType = PACKET_TYPE.ASYNC_FW_UPDATE_STATUS;
            const int MAX_UPDATE_RETRIES = 50;
            // These counters persist across outer passes, so repeated progress echoes and passes
            // without a frame accumulate toward the retry limit.
            int filecompleteEchoes = 0;
            // Starts at 0, so a first report with progress 0 already counts as an echo.
            int lastfile_complete = 0;
            while (true)
            {
                byte[] currentCentroStatus = null;
                response = new byte[2046];
                int responseLength = 0;
                const int MAX_READ_TIMEOUT_COUNT = 10;
                int readTimeoutCount = 0;
                bool frameRead = false;
                // loop until a frame with data is read or the timeout count is reached
                while (!frameRead && readTimeoutCount < MAX_READ_TIMEOUT_COUNT)
                {
                    switch (centroComm.ReadFrame(out currentResponseType, out responseLength, response))
                    {
                        case BaseComms.SEND_COMMAND_RESULT.COMM_TIMEOUT:  // Timeout case
                            readTimeoutCount++; //just another timeout count, continue on to run again up to max timeout count
                            break;
                        case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                            if (responseLength > 0)
                            {
                                frameRead = true;
                                //allocated exactly the right amount
                                currentCentroStatus = new byte[responseLength];
                                Buffer.BlockCopy(response, 0, currentCentroStatus, 0, responseLength);
                                if (currentResponseType == PACKET_TYPE.ASYNC_FW_UPDATE_STATUS) //handle the type
                                {
                                    // Once 50 stalls have piled up, the next status frame throws
                                    // instead of being parsed.
                                    if (filecompleteEchoes < MAX_UPDATE_RETRIES)
                                    {
                                        if (currentCentroStatus[17] == 0)
                                        {
                                            // A repeated progress value counts as a stall and a
                                            // new value resets the counter; reports of 10, 10, 10
                                            // leave it at 0, then 1, then 2.
                                            if (currentCentroStatus[16] == lastfile_complete)
                                            {
                                                filecompleteEchoes++;
                                            }
                                            else
                                            {
                                                filecompleteEchoes = 0;
                                            }
                                            lastfile_complete = currentCentroStatus[16];
                                            ApiTrace.Message("Recovery mode: firmware update {0} complete", lastfile_complete);
                                        }
                                        else if(currentCentroStatus[17] == 1)
                                        {
                                            ApiTrace.Message("Recovery mode: firmware update complete");
                                            centroComm.SetTimeouts(1000, 1000);
                                            //should give Centro time to DFU and start up
                                            Thread.Sleep(5000);
                                            return true;
                                        }
                                        else if(currentCentroStatus[17] == 2)
                                        {
                                            ApiTrace.Message("Recovery mode: firmware update failed");
                                            centroComm.SetTimeouts(1000, 1000);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Stuck in firmware update recovery mode. Quick reset required.");
                                    }
                                }
                            }
                            else        //good response, but empty
                            {
                                readTimeoutCount++;
                            }
                            break;
                        default:
                            readTimeoutCount++; //just another timeout count, continue on to run again up to max timeout count
                            break;
                    }
                }
                // A pass that read no data frame also adds one to the same counter. A device that
                // keeps sending nothing therefore throws after at most 50 passes of ten failed
                // reads each, fewer if echoes were already counted.
                if (!frameRead && ++filecompleteEchoes >= MAX_UPDATE_RETRIES)
                {
                    throw new Exception("Stuck in firmware update recovery mode. Quick reset required.");
                }
            }
        }
        /// <summary>
        /// Starts an update from the stored image named fileName on the target given by deviceType
        /// and serialNumber. The 145-byte request holds the type at byte 0, the serial at 1 and the
        /// ASCII name from byte 17. Timeouts go up to ten seconds, and five-second pauses come
        /// before and after the start command. Returns true on outcome 1, or false on outcome 2, a
        /// failed start, or a pass without a status frame. One-second timeouts are restored on
        /// every exit.
        /// </summary>
        internal static bool UpdateFirmware(byte deviceType, byte[] serialNumber, string fileName, ref BaseComms centroComm)
        {
            byte[] request = new byte[145];
            request[0] = deviceType;
            Buffer.BlockCopy(serialNumber, 0, request, 1, 16);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(fileName), 0, request, 17, fileName.Length);
            centroComm.SetTimeouts(1000 * 10, 1000 * 10);
            Thread.Sleep(1000 * 5);
            // Only names the command in the failure message; ReadFrame overwrites it once polling
            // begins.
            PACKET_TYPE currentResponseType = PACKET_TYPE.START_FW_UPDATE;
            switch (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.START_FW_UPDATE, ref request, 1, out _, true, true))
            {
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    // Example response: { ACKNOWLEDGMENT_CODE.SUCCESS }
                    break;
                default:
                    ApiTrace.Message("{0} | Source: {1}", TrignoUtils.ErrorMessage[(int)TrignoUtils.ErrorCode.UnableToSendCommand], currentResponseType.ToString());
                    centroComm.SetTimeouts(1000, 1000);
                    return false;
            }
            Thread.Sleep(1000 * 5);
            int lastReportedPercentage = 0;
                do
                {
                    byte[] currentCentroStatus = null;
                    byte[] response = new byte[2046];
                    int responseLength = 0;
                    const int MAX_READ_TIMEOUT_COUNT = 10;
                    int readTimeoutCount = 0;
                    bool frameRead = false;
                    // Same read loop as in FinishFirmwareUpdate: ten failed, timed-out or empty
                    // reads end the pass.
                    while (!frameRead && readTimeoutCount < MAX_READ_TIMEOUT_COUNT)
                    {
                        switch (centroComm.ReadFrame(out currentResponseType, out responseLength, response))
                        {
                            case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                                if (responseLength > 0)
                                {
                                    //allocated exactly the right amount
                                    currentCentroStatus = new byte[responseLength];
                                    Buffer.BlockCopy(response, 0, currentCentroStatus, 0, responseLength);
                                    frameRead = true;
                                }
                                else
                                {
                                    readTimeoutCount++;
                                }
                                break;
                            case BaseComms.SEND_COMMAND_RESULT.COMM_TIMEOUT:
                                readTimeoutCount++;
                                break;
                            default:
                                readTimeoutCount++;
                                break;
                        }
                    }
                    // Unlike FinishFirmwareUpdate, a pass that ends with no frame or with a frame
                    // of another packet type ends the wait with false instead of retrying.
                    if (responseLength > 0 && currentResponseType == PACKET_TYPE.ASYNC_FW_UPDATE_STATUS)
                    {
                        // Progress is logged only when byte 16 changes, so repeats of one
                        // percentage print once; deviceType 0 is labelled SOM.
                        if (currentCentroStatus[17] == 0 && currentCentroStatus[16] != lastReportedPercentage)
                        {
                            string firmwareDeviceType = deviceType == 0 ? "SOM" : "Current microcontroller";
                            ApiTrace.Message($"Centro Firmware Update: {firmwareDeviceType} {currentCentroStatus[16]}% complete.");
                            lastReportedPercentage = currentCentroStatus[16];
                        }
                        if (currentCentroStatus[17] == 1)
                        {
                            centroComm.SetTimeouts(1000, 1000);
                            //should give Centro time to DFU and start up
                            Thread.Sleep(1000 * 5);
                            return true;
                        }
                        else if (currentCentroStatus[17] == 2)
                        {
                            centroComm.SetTimeouts(1000, 1000);
                            return false;
                        }
                    }
                    else
                    {
                        centroComm.SetTimeouts(1000, 1000);
                        return false;
                    }
                } while (true);
        }

        /// <summary>
        /// Uploads fileBytes under fileLocationAndName. The 420-byte header holds the ASCII path
        /// from byte 0 (384 bytes reserved), the lowercase hex MD5 of the contents as 32 ASCII
        /// characters at 384, and the length as four byte-reversed BitConverter bytes at 416.
        /// START_SEND_FILE answers with a window and block size, then numbered blocks follow, then
        /// FINALIZE_SEND_FILE. Returns true, and closes the link, only when finalization is
        /// acknowledged with SUCCESS.
        /// </summary>
        internal static bool AddFileToCentroMemory(string fileLocationAndName, byte[] fileBytes, ref BaseComms centroComm)
        {
            byte[] currentCentroStatus = new byte[420];
            byte[] fileNameAndLocationBytes = Encoding.ASCII.GetBytes(fileLocationAndName);
            Buffer.BlockCopy(fileNameAndLocationBytes, 0, currentCentroStatus, 0, fileNameAndLocationBytes.Length);
            using (MD5 mHash = MD5.Create())
            {
                byte[] hashVal = mHash.ComputeHash(fileBytes);
                StringBuilder sBuilder = new StringBuilder();
                for (int i = 0; i < hashVal.Length; i++)
                {
                    sBuilder.Append(hashVal[i].ToString("x2"));
                }
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(sBuilder.ToString()), 0, currentCentroStatus, 384, 32);
            }
            Buffer.BlockCopy(BitConverter.GetBytes(fileBytes.Length).Reverse().ToArray(), 0, currentCentroStatus, 416, 4);
            // A header copy is kept because the START_SEND_FILE call reuses currentCentroStatus
            // for its reply; FINALIZE_SEND_FILE sends this copy.
            var request = new byte[420];
            Buffer.BlockCopy(currentCentroStatus, 0, request, 0, 420);
            PACKET_TYPE currentResponseType = PACKET_TYPE.START_SEND_FILE;
            switch (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.START_SEND_FILE, ref currentCentroStatus, 5, out _, true, true))
            {
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    break;
                default:
                    return false;
            }
            // Reply bytes 1-2 give the block window and bytes 3-4 the maximum block size, each
            // high byte first; bytes 0x00 0x10 give a window of 16.
            ushort maxBlockNum = Convert.ToUInt16(currentCentroStatus[1] << 8);
            maxBlockNum += currentCentroStatus[2];
            int maxBlockSize = Convert.ToUInt16(currentCentroStatus[3] << 8);
            maxBlockSize += currentCentroStatus[4];
            int currentBlockNum = 0;
            var bytesRemaining = fileBytes.Length;
            int byteStart = 0;
            while (byteStart < fileBytes.Length)
            {
                // Only the last block is short: a 1000-byte file with 256-byte blocks goes out as
                // 256, 256, 256 and 232 bytes.
                int byteCount = bytesRemaining > maxBlockSize ? maxBlockSize : bytesRemaining;
                // Six-byte prefix per block: the block number as four byte-reversed BitConverter
                // bytes, then the payload length high byte then low byte.
                var blockContents = new byte[byteCount + 6];
                Buffer.BlockCopy(BitConverter.GetBytes(currentBlockNum).Reverse().ToArray(), 0, blockContents, 0, 4);
                blockContents[4] = (byte)(byteCount >> 8);
                blockContents[5] = (byte)(byteCount - (blockContents[4] << 8));
                Buffer.BlockCopy(fileBytes, byteStart, blockContents, 6, byteCount);
                currentResponseType = PACKET_TYPE.SEND_FILE_BLOCK;
                switch (centroComm.SendCommand(PACKET_TYPE.SEND_FILE_BLOCK, blockContents.Length, blockContents, true))
                {
                    case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                        // Example response: { ACKNOWLEDGMENT_CODE.SUCCESS }
                        break;
                    default:
                        ApiTrace.Message("{0} | Source: {1}", TrignoUtils.ErrorMessage[(int)TrignoUtils.ErrorCode.UnableToSendCommand], currentResponseType.ToString());
                        return false;
                }
                // Drops by the full block size even for the short last block, so it reaches zero
                // or below there; the check below treats that as the end.
                bytesRemaining -= maxBlockSize;
                ++currentBlockNum;
                // After each window, or after the last block, a block numbered 0xFFFFFFFF with
                // zero length is sent and a one-byte acknowledgment is awaited. With a window of
                // 16, the first check fires once blocks 0-14 are out (currentBlockNum 15, and 15+1
                // divides by 16), then after every further 16 blocks.
                if ((currentBlockNum + 1) % maxBlockNum == 0 || bytesRemaining <= 0)
                {
                    var returnSignal = new byte[6] { 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00 };
                    switch (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.SEND_FILE_BLOCK, ref returnSignal, 1, out _, true, true, true))
                    {
                        case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                            if (returnSignal[0] == (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
                            {
                                break;
                            }
                            else
                            {
                                ApiTrace.Message("Response Error: {0} | Source: {1}", (ACKNOWLEDGMENT_CODE)returnSignal[0], currentResponseType.ToString());
                                return false;
                            }
                        default:
                            return false;
                    }
                }
                // Advances by the full block size, so the loop ends once the offset reaches or
                // passes fileBytes.Length.
                byteStart += maxBlockSize;
            }
            centroComm.SetTimeouts(1000 * 10, 1000 * 10);
            switch (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.FINALIZE_SEND_FILE, ref request, 1, out _))
            {
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    centroComm.SetTimeouts(1000, 1000);
                    if (request[0] == (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
                    {
                        centroComm.Close();
                        return true;
                    }
                    else
                    {
                        ApiTrace.Message("Response Error: {0} | Source: {1}", (ACKNOWLEDGMENT_CODE)request[0], currentResponseType.ToString());
                        return false;
                    }
                default:
                    centroComm.SetTimeouts(1000, 1000);
                    return false;
            }
        }

        /// <summary>
        /// Sends the ASCII name in a zero-padded 384-byte request, the same path field size as the
        /// upload header. Succeeds only when the one-byte reply is SUCCESS; a failed send returns
        /// false without logging.
        /// </summary>
        internal static bool DeleteFile(string fileName, ref BaseComms centroComm)
        {
            byte[] fileNameBytes = Encoding.ASCII.GetBytes(fileName);
            var request = new byte[384];
            Buffer.BlockCopy(fileNameBytes, 0, request, 0, fileNameBytes.Length);
            PACKET_TYPE currentResponseType = PACKET_TYPE.DELETE_FILE;
            switch (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.DELETE_FILE, ref request, 1, out _))
            {
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    // Example response: { ACKNOWLEDGMENT_CODE.SUCCESS }
                    break;
                default:
                    return false;
            }
            if (request[0] == (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
            {
                return true;
            }
            else
            {
                ApiTrace.Message("Response Error: {0} | Source: {1}", (ACKNOWLEDGMENT_CODE)request[0], currentResponseType.ToString());
                return false;
            }
        }
        /// <summary>
        /// Opens the link, waits three seconds, sends ENTER_DFU_MODE with a fixed four-byte payload
        /// and reads the one-byte acknowledgment with ReadFrame. After SUCCESS it closes the link,
        /// waits ten seconds, and polls until a device is enumerated. It reports success only if
        /// GetCurrentMode then returns FW_UPDATE.
        /// </summary>
        internal static bool EnterDFUMode(ref BaseComms centroComm)
        {
            byte[] enterDFUMode = new byte[4] { 84, 101, 83, 118 };
            centroComm.Open();
            Thread.Sleep(3000);
            PACKET_TYPE currentResponseType = PACKET_TYPE.ENTER_DFU_MODE;
            switch (centroComm.SendCommand(PACKET_TYPE.ENTER_DFU_MODE, enterDFUMode.Length, enterDFUMode))
            {
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    // Swapped for a one-byte buffer so ReadFrame writes the acknowledgment code
                    // into element 0.
                    enterDFUMode = new byte[1];
                    switch (centroComm.ReadFrame(out currentResponseType, out _, enterDFUMode))
                    {
                        case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                            // Example response: { ACKNOWLEDGMENT_CODE.SUCCESS } 
                            break;
                        default:
                            ApiTrace.Message("{0} | Source: {1}", TrignoUtils.ErrorMessage[(int)TrignoUtils.ErrorCode.UnableToSendCommand], currentResponseType.ToString());
                            return false;
                    }
                    break;
                default:
                    ApiTrace.Message("{0} | Source: {1}", TrignoUtils.ErrorMessage[(int)TrignoUtils.ErrorCode.UnableToSendCommand], currentResponseType.ToString());
                    return false;
            }
            if (enterDFUMode[0] != (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
            {
                ApiTrace.Message("Response Error: {0} | Source: {1}", (ACKNOWLEDGMENT_CODE)enterDFUMode[0], currentResponseType.ToString());
                return false;
            }
            centroComm.Close();
            Thread.Sleep(10000);
            int activeDeviceCount = 0;
            // No limit on this wait: it spins until GetNumDevices reports at least one device.
            while (activeDeviceCount < 1)
            {
                Trigno.TrignoCentro.GetNumDevices(ref activeDeviceCount);
            }
            if (GetCurrentMode(ref centroComm, true) != CENTRO_STATE.FW_UPDATE)
                return false;
            return true;
        }

        /// <summary>
        /// Sends SOFT_RESET with its four-byte sequence three times. Each round waits ten seconds,
        /// closes the link and blocks until a device is enumerated again. Any failed send returns
        /// false at once; otherwise the result depends on GetCurrentMode reporting IDLE.
        /// </summary>
        internal static bool QuickReset(ref BaseComms centroComm)
        {
            // Reset and error clearing is happening multiple times to work around firmware bug
            for (int i = 0; i < 3; i++)
            {
                // Rebuilt every round because the call writes its reply into this same ref buffer.
                byte[] softResetSequence = new byte[4] { 26, 43, 60, 77 };
                switch (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.SOFT_RESET, ref softResetSequence, 1, out _))
                {
                    case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                        // Example response: { ACKNOWLEDGMENT_CODE.SUCCESS }
                        break;
                    default:
                        return false;
                }
                Thread.Sleep(10000);
                centroComm.Close();
                int activeDeviceCount = 0;
                while (activeDeviceCount < 1)
                {
                    Trigno.TrignoCentro.GetNumDevices(ref activeDeviceCount);
                }
            }

            if (GetCurrentMode(ref centroComm, true) != CENTRO_STATE.IDLE)
                return false;
            return true;
        }

        /// <summary>
        /// Sends SOFT_RESET once with the restart key, waits a full minute, closes the link and
        /// polls until a device is enumerated. Unlike QuickReset it does not check the mode
        /// afterwards, so true means only that the send succeeded and a device reappeared.
        /// </summary>
        internal static bool FullReset(ref BaseComms centroComm)
        {
            // the send key for restart: 0xF5E6D7C6
            byte[] softResetSequence = new byte[4] { 245, 230, 215, 198 };
            Thread.Sleep(1000);
            ApiTrace.Message("Device soft reset triggered");
            switch (centroComm.SendCommandWithReplyCentro(PACKET_TYPE.SOFT_RESET, ref softResetSequence, 1, out _))
            {
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    // Example response: { ACKNOWLEDGMENT_CODE.SUCCESS }
                    break;
                default:
                    return false;
            }
            Thread.Sleep(60000);
            centroComm.Close();
            int activeDeviceCount = 0;
            while (activeDeviceCount < 1)
            {
                Trigno.TrignoCentro.GetNumDevices(ref activeDeviceCount);
            }

            return true;
        }
        /// <summary>
        /// Packs the trigger settings into the SET_TRIGGER_CONFIGURATION payload. Byte 0 holds
        /// event-button bits, 1 for button 1 and 2 for button 2. Bytes 1-6 hold the input trigger
        /// type, channel A, channel B and three pulse settings. Bytes 7-11 hold the start output
        /// type, a three-byte duration and its channel, and bytes 12-16 the same for the stop
        /// output. Bytes 17-21 hold the beacon sync modifier, a three-byte phase shift and its
        /// channel. Fields of disabled parts stay zero. Succeeds only on a SUCCESS acknowledgment.
        /// </summary>
        internal static bool SetTriggerConfiguration(ref BaseComms comm, ref TrignoTrigger triggers)
        {
            PACKET_TYPE pktID = PACKET_TYPE.SET_TRIGGER_CONFIGURATION;
            int receiveLength;
            int dataLength = TrignoTypes.GetLengthOfType(TRIGNO_TYPE.CENTRO, pktID);
            byte[] data = new byte[dataLength];
            if (triggers.EventButton1)
            {
                data[0] = 1;
            }
            if (triggers.EventButton2)
            {
                data[0] |= 2;
            }
            data[1] = (byte)triggers.InTrigger.Type;
            if (triggers.InTrigger.Type != InputTrigger.InputTriggerType.DISABLED)
            {
                data[2] = triggers.InTrigger.ChannelA.GetTriggerChannelSettings();
                // Channel B is sent only for the two-channel trigger types, ordered at or below
                // A_B_EVENT_MARKING, so this check depends on the order of the enum members.
                if (triggers.InTrigger.Type <= InputTrigger.InputTriggerType.A_B_EVENT_MARKING)
                {
                    data[3] = triggers.InTrigger.ChannelB.GetTriggerChannelSettings();
                }
                data[4] = triggers.InTrigger.PulseBeforeStart;
                data[5] = triggers.InTrigger.PulseBetweenStartStop;
                data[6] = triggers.InTrigger.PulseAfterStop;
            }
            data[7] = (byte)triggers.StartOutTrigger.Type;
            if (triggers.StartOutTrigger.Type != OutputTrigger.OutputTriggerType.DISABLED)
            {
                // Copies bytes 1-3 of the reversed BitConverter output. For a four-byte value on a
                // little-endian host these are the low three bytes, most significant first, so
                // 0x012345 becomes 01 23 45.
                Buffer.BlockCopy(BitConverter.GetBytes(triggers.StartOutTrigger.PulseDuration).Reverse().ToArray(), 1, data, 8, 3);
                data[11] = triggers.StartOutTrigger.Channel.GetTriggerChannelSettings();
            }

            data[12] = (byte)triggers.StopOutTrigger.Type;
            if (triggers.StopOutTrigger.Type != OutputTrigger.OutputTriggerType.DISABLED)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(triggers.StopOutTrigger.PulseDuration).Reverse().ToArray(), 1, data, 13, 3);
                data[16] = triggers.StopOutTrigger.Channel.GetTriggerChannelSettings();
            }
            
            if (triggers.BeaconSyncTrigger.IsEnabled)
            {
                // Bit 7 carries Division, OR-ed with PeriodModifier as given; Division with
                // modifier 3 gives 0x83. When beacon sync is off, bytes 17-21 stay zero.
                data[17] = (byte)((triggers.BeaconSyncTrigger.Division ? 1 << 7 : 0) | triggers.BeaconSyncTrigger.PeriodModifier);
                Buffer.BlockCopy(BitConverter.GetBytes(triggers.BeaconSyncTrigger.PhaseShift).Reverse().ToArray(), 1, data, 18, 3);
                data[21] = triggers.BeaconSyncTrigger.Channel.GetTriggerChannelSettings();
            }

            // The reply overwrites data, so data[0] then holds the acknowledgment code.
            switch (comm.SendCommandWithReplyCentro(pktID, ref data, 1, out receiveLength, false))
            {
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    // Example response: { ACKNOWLEDGMENT_CODE.SUCCESS }
                    if (data[0] == (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
                    {
                        return true;
                    }
                    else
                    {
                        ApiTrace.Message("Response Error: {0} | Source: {1}", (ACKNOWLEDGMENT_CODE)data[0], pktID.ToString());
                        return false;
                    }
                default:
                    ApiTrace.Message("{0} | Source: {1}", TrignoUtils.ErrorMessage[(int)TrignoUtils.ErrorCode.UnableToSendCommand], pktID.ToString());
                    return false;
            }
        }
    }
}
