using System.Diagnostics;
using System.Text;
using SolmeLix.Components.TrignoLink;
using static SolmeLix.Utils.TrignoConfiguration;

namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// One receiver and the bytes exchanged with it. The receiver kind picks the transport: CENTRO
    /// goes through TrignoCentro (native library), BASESTATION through SLUSBXpressDLL, LITE and
    /// LINK through TrignoLite (serial port).
    /// Wire layout, the same on every transport:
    /// - a command is [type][length high][length low][payload], type a PACKET_TYPE;
    /// - a reply or frame is [type][status][length high][length low][payload]. A reply has the
    ///   type of its command, and its status is an ACKNOWLEDGMENT_CODE (see ToResult). Frames the
    ///   receiver sends on its own carry status 0. Payloads are the bytes the callers read and
    ///   write, numbers big-endian.
    /// </summary>
    public class BaseComms
    {
        public enum SEND_COMMAND_RESULT
        {
            SUCCESS,
            BUSY,
            COMM_TIMEOUT,
            FAILURE,
            FW_UPDATE_STATE
        }

        public enum READ_FRAME_RESULT
        {
            SUCCESS,
            INVALID_BYTES,
            NO_FRAME_AVAILABLE
        }

        /// <summary>
        /// A sticker number byte of erased flash.
        /// </summary>
        public enum InvalidStickerNumber
        {
            UNINIALIZED = 0xFF
        }

        internal const int CommandHeaderLength = 3;
        internal const int ReplyHeaderLength = 4;
        private const byte Endpoint = 0;
        private const int SlotCount = 32;
        private const int DacEntryCount = 64;
        private const int FrameGapTimeout = 100;

        private readonly int mIndex;
        private readonly TRIGNO_TYPE mType;
        private IntPtr mHandle;
        private int mReadTimeout = 1000;
        private int mWriteTimeout = 1000;
        private bool mStreaming;

        /// <summary>
        /// index is the device's position in its transport's count (CountConnectedBases).
        /// </summary>
        public BaseComms(int index, TRIGNO_TYPE type)
        {
            mIndex = index;
            mType = type;
            hUSBDevice = index;
            if (type == TRIGNO_TYPE.LITE || type == TRIGNO_TYPE.LINK)
            {
                var name = "";
                var port = "";
                TrignoLite.GetProductString(index, ref name);
                TrignoLite.GetComPortString(index, ref port);
                HardwareDeviceName = name;
                HardwareDevicePort = port;
            }
            else if (type == TRIGNO_TYPE.CENTRO)
            {
                var name = new StringBuilder(256);
                TrignoCentro.GetProductString(index, name, 0);
                HardwareDeviceName = name.ToString();
            }
        }

        public bool IsOpen { get; private set; }

        public string HardwareDeviceName { get; set; } = "";

        public string HardwareDevicePort { get; } = "";

        /// <summary>
        /// The device number the transport knows this receiver by.
        /// </summary>
        public int? hUSBDevice { get; }

        public bool ForceSimulatedData { get; }

        /// <summary>
        /// Counts the receivers: base stations (countR), Lite and Link serial receivers and Centros
        /// (their device indices). A missing native library counts zero.
        /// </summary>
        public static void CountConnectedBases(ref int countR, ref int[] countL, ref int[] countLink, ref int[] countC)
        {
            countR = 0;
            countC = new int[0];
            try
            {
                uint bases = 0;
                if (SLUSBXpressDLL.SI_GetNumDevices(ref bases) == 0)
                    countR = (int)bases;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            {
                ApiTrace.Message("Base station driver not found (" + e.GetType().Name + ").");
            }

            try
            {
                var centros = 0;
                if (TrignoCentro.GetNumDevices(ref centros) == 0)
                    countC = Enumerable.Range(0, centros).ToArray();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            {
                ApiTrace.Message("Centro driver not found (" + e.GetType().Name + ").");
            }

            var serial = 0;
            var lite = new List<int>();
            var link = new List<int>();
            TrignoLite.GetNumDevices(ref serial);
            for (var i = 0; i < serial; i++)
            {
                var product = "";
                TrignoLite.GetProductString(i, ref product);
                (TrignoLiteSerialComm.IsKind(product, TRIGNO_TYPE.LINK) ? link : lite).Add(i);
            }
            countL = lite.ToArray();
            countLink = link.ToArray();
        }

        public bool IsType(TRIGNO_TYPE type)
        {
            return mType == type;
        }

        /// <summary>
        /// A Lite serves every fourth slot (0, 4, ..., 28); the other receivers serve all 32.
        /// </summary>
        public bool IsTypeValidSlot(int slot)
        {
            return mType != TRIGNO_TYPE.LITE || slot % 4 == 0;
        }

        /// <summary>
        /// True when the frame length fits its type: any length for variable types.
        /// </summary>
        public bool ConfirmLengthOfType(PACKET_TYPE type, int length)
        {
            var expected = TrignoTypes.GetLengthOfType(mType, type);
            return expected < 0 || expected == length;
        }

        public bool Open()
        {
            if (IsOpen)
                return true;
            switch (mType)
            {
                case TRIGNO_TYPE.CENTRO:
                    IsOpen = TrignoCentro.Open(mIndex) == 0;
                    break;
                case TRIGNO_TYPE.BASESTATION:
                    IsOpen = SLUSBXpressDLL.SI_Open((uint)mIndex, ref mHandle) == 0;
                    break;
                default:
                    IsOpen = TrignoLite.Open(mIndex) == 0;
                    break;
            }
            if (IsOpen)
                SetTimeouts(mReadTimeout, mWriteTimeout);
            return IsOpen;
        }

        public bool Close()
        {
            if (!IsOpen)
                return true;
            IsOpen = false;
            mStreaming = false;
            switch (mType)
            {
                case TRIGNO_TYPE.CENTRO:
                    return TrignoCentro.Close(mIndex) == 0;
                case TRIGNO_TYPE.BASESTATION:
                    return SLUSBXpressDLL.SI_Close(mHandle) == 0;
                default:
                    return TrignoLite.Close((ulong)mIndex) == 0;
            }
        }

        /// <summary>
        /// Drops what waits in both directions. A closed receiver has nothing to flush.
        /// </summary>
        public bool Flush()
        {
            if (!IsOpen)
                return true;
            switch (mType)
            {
                case TRIGNO_TYPE.CENTRO:
                    return TrignoCentro.FlushBuffers(mIndex) == 0;
                case TRIGNO_TYPE.BASESTATION:
                    return SLUSBXpressDLL.SI_FlushBuffers(mHandle, 1, 1) == 0;
                default:
                    return TrignoLite.FlushBuffers((ulong)mIndex, true, true) == 0;
            }
        }

        /// <summary>
        /// Timeouts in milliseconds; they are kept and applied again at every Open.
        /// </summary>
        public bool SetTimeouts(int readTimeout, int writeTimeout)
        {
            mReadTimeout = readTimeout;
            mWriteTimeout = writeTimeout;
            if (!IsOpen)
                return true;
            switch (mType)
            {
                case TRIGNO_TYPE.CENTRO:
                    return TrignoCentro.SetTimeouts(mIndex, readTimeout, writeTimeout) == 0;
                case TRIGNO_TYPE.BASESTATION:
                    return SLUSBXpressDLL.SI_SetTimeouts((uint)readTimeout, (uint)writeTimeout) == 0;
                default:
                    return TrignoLite.SetTimeouts((ulong)mIndex, readTimeout, writeTimeout) == 0;
            }
        }

        /// <summary>
        /// Reads count raw bytes, whatever they are. Returns the number read.
        /// </summary>
        public int Read(int count, byte[] buf)
        {
            return ReadRaw(buf, 0, count);
        }

        /// <summary>
        /// Sends a command without waiting for a reply. A closed receiver is opened for the call
        /// and closed again unless keepOpen.
        /// </summary>
        public SEND_COMMAND_RESULT SendCommand(PACKET_TYPE type, int length, byte[] buf, bool keepOpen = false)
        {
            var opened = !IsOpen;
            if (opened && !Open())
                return SEND_COMMAND_RESULT.FAILURE;
            var result = WriteRaw(BuildCommand(type, length, buf)) ? SEND_COMMAND_RESULT.SUCCESS : SEND_COMMAND_RESULT.FAILURE;
            if (opened && !keepOpen)
                Close();
            return result;
        }

        /// <summary>
        /// Sends the first length bytes of buf and copies the reply's payload into buf (as much as
        /// fits); resLength is the payload length. flush drops waiting bytes first; a closed
        /// receiver is opened for the call and closed again unless keepOpen; commReset closes the
        /// connection after the reply, for commands after which the receiver drops it.
        /// </summary>
        public SEND_COMMAND_RESULT SendCommandWithReply(PACKET_TYPE type, int length, byte[] buf, out int resLength, bool flush = false, bool keepOpen = false, bool commReset = false)
        {
            var result = Exchange(type, length, buf, out var reply, flush, keepOpen, commReset, false);
            resLength = reply.Length;
            Array.Copy(reply, buf, Math.Min(reply.Length, buf.Length));
            return result;
        }

        /// <summary>
        /// Sends all of data and puts the reply in data, at least replyLength bytes long. With
        /// recoveryMode, a firmware update status frame in place of the reply gives
        /// FW_UPDATE_STATE. The flags are those of SendCommandWithReply.
        /// </summary>
        public SEND_COMMAND_RESULT SendCommandWithReplyCentro(PACKET_TYPE type, ref byte[] data, int replyLength, out int resLength, bool flush = false, bool keepOpen = false, bool commReset = false, bool recoveryMode = false)
        {
            var result = Exchange(type, data.Length, data, out var reply, flush, keepOpen, commReset, recoveryMode);
            resLength = reply.Length;
            data = new byte[Math.Max(replyLength, reply.Length)];
            reply.CopyTo(data, 0);
            return result;
        }

        /// <summary>
        /// Reads the next frame into buf. NO_FRAME_AVAILABLE when nothing came within the read
        /// timeout; INVALID_BYTES for an unknown type, a short frame or one longer than buf. With
        /// truncate a longer frame keeps its first buf.Length bytes. stream marks reads between
        /// frames of a running stream: a missing frame is then not traced, and a Link read that
        /// brings nothing is no error. skipInvalid goes on to the next frame after invalid bytes,
        /// within the read timeout.
        /// </summary>
        public READ_FRAME_RESULT ReadFrame(out PACKET_TYPE type, out int length, byte[] buf, bool truncate, bool stream, bool skipInvalid)
        {
            var header = new byte[ReplyHeaderLength];
            var timer = Stopwatch.StartNew();
            do
            {
                type = PACKET_TYPE.NOT_INITIALIZED_OR_UNDEFINED;
                length = 0;
                var got = ReadRaw(header, 0, header.Length, stream, false);
                if (got == 0)
                {
                    if (!stream)
                        ApiTrace.Message("No frame received from " + HardwareDeviceName);
                    return READ_FRAME_RESULT.NO_FRAME_AVAILABLE;
                }

                var size = PayloadLength(header);
                if (got == header.Length && header[0] != (byte)PACKET_TYPE.NOT_INITIALIZED_OR_UNDEFINED && Enum.IsDefined((PACKET_TYPE)header[0]) && (size <= buf.Length || truncate))
                {
                    var kept = Math.Min(size, buf.Length);
                    if (ReadRaw(buf, 0, kept, stream) == kept && ReadRaw(new byte[size - kept], 0, size - kept, stream) == size - kept)
                    {
                        type = (PACKET_TYPE)header[0];
                        length = kept;
                        return READ_FRAME_RESULT.SUCCESS;
                    }
                }
                else if (got == header.Length)
                    ReadRaw(new byte[size], 0, size, stream);
            } while (skipInvalid && timer.ElapsedMilliseconds <= mReadTimeout);
            return READ_FRAME_RESULT.INVALID_BYTES;
        }

        /// <summary>
        /// ReadFrame as a command result. While streaming, a quiet receiver is SUCCESS with type
        /// NOT_INITIALIZED_OR_UNDEFINED; otherwise it is COMM_TIMEOUT.
        /// </summary>
        public SEND_COMMAND_RESULT ReadFrame(out PACKET_TYPE type, out int length, byte[] buf)
        {
            switch (ReadFrame(out type, out length, buf, false, mStreaming, false))
            {
                case READ_FRAME_RESULT.SUCCESS:
                    return SEND_COMMAND_RESULT.SUCCESS;
                case READ_FRAME_RESULT.NO_FRAME_AVAILABLE:
                    return mStreaming ? SEND_COMMAND_RESULT.SUCCESS : SEND_COMMAND_RESULT.COMM_TIMEOUT;
                default:
                    return SEND_COMMAND_RESULT.FAILURE;
            }
        }

        /// <summary>
        /// START keeps the receiver's trigger setting; the StartWith forms send one byte, bit 0
        /// the start trigger and bit 1 the stop trigger.
        /// </summary>
        public bool Start()
        {
            return StartStream(PACKET_TYPE.START);
        }

        public bool StartWithNoTriggers()
        {
            return StartStream(PACKET_TYPE.START, 0);
        }

        public bool StartWithStartTrigger()
        {
            return StartStream(PACKET_TYPE.START, 1);
        }

        public bool StartWithStopTrigger()
        {
            return StartStream(PACKET_TYPE.START, 2);
        }

        public bool StartWithTriggers()
        {
            return StartStream(PACKET_TYPE.START, 3);
        }

        public bool StartSensorAllocation()
        {
            return StartStream(PACKET_TYPE.START_SENSOR_ALLOCATION);
        }

        public bool Stop()
        {
            mStreaming = false;
            return Request(PACKET_TYPE.STOP, out _) == SEND_COMMAND_RESULT.SUCCESS;
        }

        /// <summary>
        /// Asks to stop pairing; the caller reads the PAIR_SENSOR_ABORT_ACK frame.
        /// </summary>
        public bool Abort()
        {
            return SendCommand(PACKET_TYPE.PAIR_SENSOR_ABORT, 0, Array.Empty<byte>(), true) == SEND_COMMAND_RESULT.SUCCESS;
        }

        /// <summary>
        /// Asks to pair a sensor into slot; the caller reads the PAIR_SENSOR_ACK frame.
        /// </summary>
        public bool PairRequest(int slot)
        {
            return SendCommand(PACKET_TYPE.PAIR_SENSOR, 1, new[] { (byte)slot }, true) == SEND_COMMAND_RESULT.SUCCESS;
        }

        public bool TurnOffAllSensors()
        {
            return Request(PACKET_TYPE.TURN_OFF_ALL_SENSORS, out _) == SEND_COMMAND_RESULT.SUCCESS;
        }

        /// <summary>
        /// Scans for the ANT device kinds given, one byte each.
        /// </summary>
        public bool LinkANTScan(SensorTrignoLinkANT.ANT_DEVICE_TYPE[] devices)
        {
            return StartStream(PACKET_TYPE.START_ANT_SCAN, devices.Select(d => (byte)d).ToArray());
        }

        /// <summary>
        /// Scans for the BLE device kinds given, one byte each.
        /// </summary>
        public bool LinkBTScan(SensorTrignoLinkBT.BT_DEVICE_TYPE[] devices)
        {
            return StartStream(PACKET_TYPE.START_BLE_SCAN, devices.Select(d => (byte)d).ToArray());
        }

        /// <summary>
        /// Stops the BLE scan (ble) or the ANT scan; the byte sent is 1 or 0.
        /// </summary>
        public bool StopLinkScan(bool ble = false)
        {
            mStreaming = false;
            return Request(PACKET_TYPE.STOP_LINK_SCAN, out _, (byte)(ble ? 1 : 0)) == SEND_COMMAND_RESULT.SUCCESS;
        }

        /// <summary>
        /// Reads a flash segment into data. The command carries the segment number (2 bytes).
        /// </summary>
        public SEND_COMMAND_RESULT ReadFlash(int segment, byte[] data)
        {
            var result = Request(PACKET_TYPE.READ_FLASH, out var reply, (byte)(segment >> 8), (byte)segment);
            Array.Copy(reply, data, Math.Min(reply.Length, data.Length));
            return result;
        }

        /// <summary>
        /// Writes data to a flash segment: the segment number (2 bytes), then the data.
        /// </summary>
        public SEND_COMMAND_RESULT WriteFlash(int segment, byte[] data)
        {
            var payload = new byte[2 + data.Length];
            payload[0] = (byte)(segment >> 8);
            payload[1] = (byte)segment;
            data.CopyTo(payload, 2);
            return Request(PACKET_TYPE.WRITE_FLASH, out _, payload);
        }

        public SEND_COMMAND_RESULT EraseFlash()
        {
            return Request(PACKET_TYPE.ERASE_FLASH, out _);
        }

        /// <summary>
        /// The four frequencies are one byte each, in MHz above 2400.
        /// </summary>
        public SEND_COMMAND_RESULT GetBaseFrequency(out int freq0, out int freq1, out int freq2, out int freq3)
        {
            var result = Request(PACKET_TYPE.GET_BASE_FREQUENCY, out var reply);
            Array.Resize(ref reply, 4);
            freq0 = reply[0];
            freq1 = reply[1];
            freq2 = reply[2];
            freq3 = reply[3];
            return result;
        }

        public SEND_COMMAND_RESULT SetBaseFrequency(int freq0, int freq1, int freq2, int freq3)
        {
            return Request(PACKET_TYPE.SET_BASE_FREQUENCY, out _, (byte)freq0, (byte)freq1, (byte)freq2, (byte)freq3);
        }

        /// <summary>
        /// The table holds 64 entries of 4 bytes: slot, offset (2 bytes), then sampleSize in bits
        /// 0..5, sampleSkip in bit 6 and signedSamples in bit 7.
        /// </summary>
        public SEND_COMMAND_RESULT GetDacChannelConfigurationControl(out DAC_CHANNEL_CONFIGURATION_CONTROL[] channels)
        {
            var result = Request(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL, out var reply);
            Array.Resize(ref reply, 4 * DacEntryCount);
            channels = new DAC_CHANNEL_CONFIGURATION_CONTROL[DacEntryCount];
            for (var i = 0; i < DacEntryCount; i++)
            {
                channels[i].slot = reply[4 * i];
                channels[i].offset = (reply[4 * i + 1] << 8) | reply[4 * i + 2];
                channels[i].sampleSize = reply[4 * i + 3] & 0x3F;
                channels[i].sampleSkip = (reply[4 * i + 3] & 0x40) != 0;
                channels[i].signedSamples = (reply[4 * i + 3] & 0x80) != 0;
            }
            return result;
        }

        public SEND_COMMAND_RESULT SetDacChannelConfigurationControl(DAC_CHANNEL_CONFIGURATION_CONTROL[] channels)
        {
            var payload = new byte[4 * channels.Length];
            for (var i = 0; i < channels.Length; i++)
            {
                payload[4 * i] = (byte)channels[i].slot;
                payload[4 * i + 1] = (byte)(channels[i].offset >> 8);
                payload[4 * i + 2] = (byte)channels[i].offset;
                payload[4 * i + 3] = (byte)((channels[i].sampleSize & 0x3F) | (channels[i].sampleSkip ? 0x40 : 0) | (channels[i].signedSamples ? 0x80 : 0));
            }
            return Request(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL, out _, payload);
        }

        public SEND_COMMAND_RESULT SetDacOutputControl(byte[] kernel)
        {
            return Request(PACKET_TYPE.SET_DAC_OUTPUT_CONTROL, out _, kernel);
        }

        public bool GetVideoSyncOutputControl(out VIDEO_SYNC_FREQUENCY frequency)
        {
            var ok = Request(PACKET_TYPE.GET_VIDEO_SYNC_OUTPUT_CONTROL, out var reply) == SEND_COMMAND_RESULT.SUCCESS && reply.Length > 0;
            frequency = ok ? (VIDEO_SYNC_FREQUENCY)reply[0] : VIDEO_SYNC_FREQUENCY.DISABLED;
            return ok;
        }

        public bool SetVideoSyncOutputControl(VIDEO_SYNC_FREQUENCY frequency)
        {
            return Request(PACKET_TYPE.SET_VIDEO_SYNC_OUTPUT_CONTROL, out _, (byte)frequency) == SEND_COMMAND_RESULT.SUCCESS;
        }

        /// <summary>
        /// The sensor ID assigned to each of the 32 slots, 3 bytes each; zeros when unread.
        /// </summary>
        public int[] GetReassignmentPacket()
        {
            Request(PACKET_TYPE.GET_SENSOR_ASSIGNMENT, out var reply);
            Array.Resize(ref reply, 3 * SlotCount);
            var sids = new int[SlotCount];
            for (var i = 0; i < SlotCount; i++)
                sids[i] = (reply[3 * i] << 16) | (reply[3 * i + 1] << 8) | reply[3 * i + 2];
            return sids;
        }

        public SEND_COMMAND_RESULT SendReassignmentPacket(int[] sids)
        {
            var payload = new byte[3 * sids.Length];
            for (var i = 0; i < sids.Length; i++)
            {
                payload[3 * i] = (byte)(sids[i] >> 16);
                payload[3 * i + 1] = (byte)(sids[i] >> 8);
                payload[3 * i + 2] = (byte)sids[i];
            }
            return Request(PACKET_TYPE.SET_SENSOR_ASSIGNMENT, out _, payload);
        }

        /// <summary>
        /// Sends the receiver's 24-bit serial ID (3 bytes).
        /// </summary>
        public bool SetMasterSerialID(uint id)
        {
            return Request(PACKET_TYPE.SET_MASTER_SERIAL_ID, out _, (byte)(id >> 16), (byte)(id >> 8), (byte)id) == SEND_COMMAND_RESULT.SUCCESS;
        }

        /// <summary>
        /// The bytes of a command: [type][length high][length low], then the first length bytes
        /// of payload.
        /// </summary>
        internal static byte[] BuildCommand(PACKET_TYPE type, int length, byte[] payload)
        {
            var command = new byte[CommandHeaderLength + length];
            command[0] = (byte)type;
            command[1] = (byte)(length >> 8);
            command[2] = (byte)length;
            Array.Copy(payload, 0, command, CommandHeaderLength, length);
            return command;
        }

        /// <summary>
        /// The payload length in a reply or frame header ([type][status][length high][length low]).
        /// </summary>
        internal static int PayloadLength(byte[] header)
        {
            return (header[2] << 8) | header[3];
        }

        /// <summary>
        /// Maps a reply's status byte: SUCCESS, INVALID_STATE (the receiver is busy, e.g.
        /// scanning) to BUSY, any other code to FAILURE.
        /// </summary>
        internal static SEND_COMMAND_RESULT ToResult(byte status)
        {
            switch ((ACKNOWLEDGMENT_CODE)status)
            {
                case ACKNOWLEDGMENT_CODE.SUCCESS:
                    return SEND_COMMAND_RESULT.SUCCESS;
                case ACKNOWLEDGMENT_CODE.INVALID_STATE:
                    return SEND_COMMAND_RESULT.BUSY;
                default:
                    return SEND_COMMAND_RESULT.FAILURE;
            }
        }

        private bool StartStream(PACKET_TYPE type, params byte[] payload)
        {
            mStreaming = Exchange(type, payload.Length, payload, out _, false, true, false, false) == SEND_COMMAND_RESULT.SUCCESS;
            return mStreaming;
        }

        private SEND_COMMAND_RESULT Request(PACKET_TYPE type, out byte[] reply, params byte[] payload)
        {
            return Exchange(type, payload.Length, payload, out reply, false, false, false, false);
        }

        private SEND_COMMAND_RESULT Exchange(PACKET_TYPE type, int length, byte[] payload, out byte[] reply, bool flush, bool keepOpen, bool commReset, bool recoveryMode)
        {
            reply = Array.Empty<byte>();
            var opened = !IsOpen;
            if (opened && !Open())
                return SEND_COMMAND_RESULT.FAILURE;
            if (flush)
                Flush();
            var result = WriteRaw(BuildCommand(type, length, payload)) ? ReadReply(type, out reply, recoveryMode) : SEND_COMMAND_RESULT.FAILURE;
            if (commReset || opened && !keepOpen)
                Close();
            return result;
        }

        /// <summary>
        /// Reads frames until the reply to type comes; streamed frames before it are skipped for
        /// up to the read timeout.
        /// </summary>
        private SEND_COMMAND_RESULT ReadReply(PACKET_TYPE type, out byte[] reply, bool recoveryMode)
        {
            var header = new byte[ReplyHeaderLength];
            var timer = Stopwatch.StartNew();
            do
            {
                reply = Array.Empty<byte>();
                var got = ReadRaw(header, 0, header.Length, false, false);
                if (got < header.Length)
                    return got == 0 ? SEND_COMMAND_RESULT.COMM_TIMEOUT : SEND_COMMAND_RESULT.FAILURE;
                reply = new byte[PayloadLength(header)];
                if (ReadRaw(reply, 0, reply.Length) < reply.Length)
                    return SEND_COMMAND_RESULT.FAILURE;
                if (recoveryMode && header[0] == (byte)PACKET_TYPE.ASYNC_FW_UPDATE_STATUS)
                    return SEND_COMMAND_RESULT.FW_UPDATE_STATE;
                if (header[0] == (byte)type)
                    return ToResult(header[1]);
            } while (timer.ElapsedMilliseconds <= mReadTimeout);
            reply = Array.Empty<byte>();
            return SEND_COMMAND_RESULT.COMM_TIMEOUT;
        }

        /// <summary>
        /// Reads until count bytes came or the transport brings none: at once when nothing came
        /// yet and not wait, else after FrameGapTimeout ms without a byte (short read timeouts
        /// must not split a frame). Returns the number of bytes read.
        /// </summary>
        private int ReadRaw(byte[] buf, int offset, int count, bool stream = false, bool wait = true)
        {
            var total = 0;
            var gap = Stopwatch.StartNew();
            while (IsOpen && total < count)
            {
                var got = 0;
                switch (mType)
                {
                    case TRIGNO_TYPE.CENTRO:
                        TrignoCentro.Read(mIndex, Endpoint, ref buf[offset + total], count - total, ref got);
                        break;
                    case TRIGNO_TYPE.BASESTATION:
                        var part = new byte[count - total];
                        uint partLength = 0;
                        SLUSBXpressDLL.SI_Read(mHandle, part, (uint)part.Length, ref partLength, IntPtr.Zero);
                        Array.Copy(part, 0, buf, offset + total, partLength);
                        got = (int)partLength;
                        break;
                    case TRIGNO_TYPE.LINK:
                        TrignoLite.LinkRead((ulong)mIndex, ref buf[offset + total], count - total, ref got, stream);
                        break;
                    default:
                        TrignoLite.Read((ulong)mIndex, ref buf[offset + total], count - total, ref got);
                        break;
                }
                if (got > 0)
                {
                    total += got;
                    gap.Restart();
                }
                else if (total == 0 && !wait || gap.ElapsedMilliseconds > FrameGapTimeout)
                    break;
            }
            return total;
        }

        private bool WriteRaw(byte[] data)
        {
            if (!IsOpen)
                return false;
            switch (mType)
            {
                case TRIGNO_TYPE.CENTRO:
                    var written = 0;
                    return TrignoCentro.Write(mIndex, Endpoint, data, data.Length, ref written) == 0 && written == data.Length;
                case TRIGNO_TYPE.BASESTATION:
                    uint sent = 0;
                    return SLUSBXpressDLL.SI_Write(mHandle, data, (uint)data.Length, ref sent, IntPtr.Zero) == 0 && sent == data.Length;
                default:
                    var count = 0;
                    return TrignoLite.Write((ulong)mIndex, data, ref count) == 0;
            }
        }
    }
}
