using System.Collections.Concurrent;
using System.Security.Cryptography;
using SolmeLix.DataSources;
using SerialPort = RJCP.IO.Ports.SerialPort;

namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// The serial receivers (Lite, Link) and their firmware update, over the serial port.
    /// A receiver is a serial port whose USB product string names its kind ("Lite" or "Link",
    /// any case; "DFU" marks one in its bootloader) and which answers a PING within
    /// PingTimeout ms. The product string, vendor and product IDs come from the port's USB device
    /// in /sys/class/tty (Linux); elsewhere no port is known as a receiver. Devices are numbered
    /// in the order GetNumDevices found them; that number is the handle of the other calls.
    /// Firmware images are files Firmware/{TYPE}-{version}.bin (bootloader: {TYPE}-bootloader.bin)
    /// beside the program; none ship with the code.
    /// </summary>
    internal static class TrignoLiteSerialComm
    {
        public enum TL_RETURN
        {
            SUCCESS,
            TIMEOUT,
            FAILURE
        }

        private const int BaudRate = 115200;
        internal const int PingTimeout = 300;
        private const int FirmwareBlockSize = 256;

        private static List<(string Port, string Product, string VidPid)> mDevices = new();
        private static readonly ConcurrentDictionary<int, SerialPort> mPorts = new();
        private static readonly ConcurrentDictionary<int, (int Read, int Write)> mTimeouts = new();

        /// <summary>
        /// Lists the receivers anew: every port whose product string names a Lite or a Link (not
        /// in DFU) and which answers a PING.
        /// </summary>
        public static bool GetNumDevices(ref int numDevices)
        {
            var found = new List<(string Port, string Product, string VidPid)>();
            foreach (var port in SerialPort.GetPortNames())
            {
                var product = UsbAttribute(port, "product");
                if ((IsKind(product, TRIGNO_TYPE.LITE) || IsKind(product, TRIGNO_TYPE.LINK)) && !product.Contains("DFU", StringComparison.OrdinalIgnoreCase) && Ping(port))
                    found.Add((port, product, UsbAttribute(port, "idVendor") + ":" + UsbAttribute(port, "idProduct")));
            }
            mDevices = found;
            numDevices = found.Count;
            return true;
        }

        public static bool GetProductString(int dev, ref string product)
        {
            var devices = mDevices;
            if (dev < 0 || dev >= devices.Count)
                return false;
            product = devices[dev].Product;
            return true;
        }

        public static bool GetComPortString(int dev, ref string port)
        {
            var devices = mDevices;
            if (dev < 0 || dev >= devices.Count)
                return false;
            port = devices[dev].Port;
            return true;
        }

        /// <summary>
        /// "vendor:product", the USB IDs in hex.
        /// </summary>
        public static bool GetVIDPIDString(int dev, ref string vidPid)
        {
            var devices = mDevices;
            if (dev < 0 || dev >= devices.Count)
                return false;
            vidPid = devices[dev].VidPid;
            return true;
        }

        /// <summary>
        /// True when the product string names the receiver kind: "Link" for LINK, "Lite" for the
        /// others.
        /// </summary>
        internal static bool IsKind(string product, TRIGNO_TYPE type)
        {
            return product.Contains(type == TRIGNO_TYPE.LINK ? "Link" : "Lite", StringComparison.OrdinalIgnoreCase);
        }

        public static bool Open(int dev)
        {
            var devices = mDevices;
            if (mPorts.ContainsKey(dev))
                return true;
            if (dev < 0 || dev >= devices.Count)
                return false;
            var timeouts = mTimeouts.GetValueOrDefault(dev, (Read: 1000, Write: 1000));
            var port = new SerialPort(devices[dev].Port, BaudRate) { ReadTimeout = timeouts.Read, WriteTimeout = timeouts.Write };
            try
            {
                port.Open();
            }
            catch (Exception e)
            {
                ApiTrace.Message("Could not open " + devices[dev].Port + ": " + e.Message);
                port.Dispose();
                return false;
            }
            mPorts[dev] = port;
            return true;
        }

        public static bool Close(int dev)
        {
            if (mPorts.TryRemove(dev, out var port))
                port.Dispose();
            return true;
        }

        /// <summary>
        /// Reads bytesToRead bytes into buf: SUCCESS when all came, TIMEOUT when the read timeout
        /// ran out first (bytesRead tells how many came), FAILURE when the port is not open or
        /// fails.
        /// </summary>
        public static TL_RETURN Read(int dev, ref byte[] buf, int bytesToRead, ref int bytesRead)
        {
            bytesRead = 0;
            if (!mPorts.TryGetValue(dev, out var port))
                return TL_RETURN.FAILURE;
            try
            {
                bytesRead = ReadAll(port, buf, bytesToRead);
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                return TL_RETURN.FAILURE;
            }
            return bytesRead == bytesToRead ? TL_RETURN.SUCCESS : TL_RETURN.TIMEOUT;
        }

        /// <summary>
        /// Read for a Link: true when all bytes came, or, with stream, when none came (a quiet
        /// stream is no error).
        /// </summary>
        public static bool LinkRead(int dev, ref byte[] buf, int bytesToRead, ref int bytesRead, bool stream)
        {
            var result = Read(dev, ref buf, bytesToRead, ref bytesRead);
            return result == TL_RETURN.SUCCESS || stream && result == TL_RETURN.TIMEOUT && bytesRead == 0;
        }

        public static bool Write(int dev, byte[] buf, ref uint bytesWritten)
        {
            if (!mPorts.TryGetValue(dev, out var port))
                return false;
            try
            {
                port.Write(buf, 0, buf.Length);
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is TimeoutException)
            {
                return false;
            }
            bytesWritten = (uint)buf.Length;
            return true;
        }

        public static bool FlushBuffers(int dev, bool flushWrite, bool flushRead)
        {
            if (!mPorts.TryGetValue(dev, out var port))
                return false;
            if (flushWrite)
                port.DiscardOutBuffer();
            if (flushRead)
                port.DiscardInBuffer();
            return true;
        }

        /// <summary>
        /// Timeouts in milliseconds; kept for the device's next Open when it is closed.
        /// </summary>
        public static bool SetTimeouts(int dev, int readTimeout, int writeTimeout)
        {
            mTimeouts[dev] = (readTimeout, writeTimeout);
            if (mPorts.TryGetValue(dev, out var port))
            {
                port.ReadTimeout = readTimeout;
                port.WriteTimeout = writeTimeout;
            }
            return true;
        }

        public static bool CheckRXQueue(int dev, ref uint bytesInQueue)
        {
            if (!mPorts.TryGetValue(dev, out var port))
                return false;
            bytesInQueue = (uint)port.BytesToRead;
            return true;
        }

        /// <summary>
        /// True when a receiver on the named port answers a PING within PingTimeout ms.
        /// </summary>
        public static bool Ping(string port)
        {
            try
            {
                using var serial = new SerialPort(port, BaudRate) { ReadTimeout = PingTimeout, WriteTimeout = PingTimeout };
                serial.Open();
                return Exchange(serial, PACKET_TYPE.PING, Array.Empty<byte>());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException || e is ArgumentException || e is TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the USB device on the named port is a receiver of the given kind.
        /// </summary>
        public static bool GetDevice(string port, TRIGNO_TYPE type)
        {
            return IsKind(UsbAttribute(port, "product"), type);
        }

        /// <summary>
        /// Sends SOFT_RESET to every receiver left in its bootloader (DFU) so that it starts its
        /// firmware again.
        /// </summary>
        public static void ResetDFUDevices()
        {
            foreach (var port in DfuPorts(null))
            {
                try
                {
                    using var serial = new SerialPort(port, BaudRate) { ReadTimeout = PingTimeout, WriteTimeout = PingTimeout };
                    serial.Open();
                    var command = BaseComms.BuildCommand(PACKET_TYPE.SOFT_RESET, 0, Array.Empty<byte>());
                    serial.Write(command, 0, command.Length);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException || e is TimeoutException)
                {
                    ApiTrace.Message("Could not reset " + port + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Writes the bootloader image of the receiver kind to every receiver of that kind in DFU.
        /// False when there is no image or no such receiver, or a transfer fails.
        /// </summary>
        public static bool BootLoaderUpdate(TRIGNO_TYPE type)
        {
            return UpdateDfuDevices(type + "-bootloader.bin", type, out _);
        }

        /// <summary>
        /// Writes the firmware image of the given version to every receiver of that kind in DFU;
        /// updated is how many took it. False when there is no image or no such receiver, or a
        /// transfer fails.
        /// </summary>
        public static bool FirmwareUpdateAllDfuDevices(FirmwareVersions.FirmwareVersion version, TRIGNO_TYPE type, out int updated)
        {
            return UpdateDfuDevices(type + "-" + version + ".bin", type, out updated);
        }

        /// <summary>
        /// The transfer, one command each answered by a reply: START_FW_UPDATE with the image
        /// length (4 bytes), SEND_FILE_BLOCK with the block number (4 bytes) and up to 256 image
        /// bytes, FINALIZE_SEND_FILE with the image's MD5 digest (16 bytes).
        /// </summary>
        private static bool UpdateDfuDevices(string imageName, TRIGNO_TYPE type, out int updated)
        {
            updated = 0;
            var path = Path.Combine(AppContext.BaseDirectory, "Firmware", imageName);
            if (!File.Exists(path))
            {
                ApiTrace.Message("No firmware image " + path);
                return false;
            }
            var image = File.ReadAllBytes(path);
            var ports = DfuPorts(type);
            foreach (var port in ports)
            {
                try
                {
                    using var serial = new SerialPort(port, BaudRate) { ReadTimeout = 10000, WriteTimeout = 10000 };
                    serial.Open();
                    var ok = Exchange(serial, PACKET_TYPE.START_FW_UPDATE, BigEndian(image.Length));
                    for (var block = 0; ok && block * FirmwareBlockSize < image.Length; block++)
                        ok = Exchange(serial, PACKET_TYPE.SEND_FILE_BLOCK, BigEndian(block).Concat(image.Skip(block * FirmwareBlockSize).Take(FirmwareBlockSize)).ToArray());
                    if (ok && Exchange(serial, PACKET_TYPE.FINALIZE_SEND_FILE, MD5.HashData(image)))
                        updated++;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException || e is TimeoutException)
                {
                    ApiTrace.Message("Firmware update on " + port + " failed: " + e.Message);
                }
            }
            return ports.Count > 0 && updated == ports.Count;
        }

        /// <summary>
        /// The ports of receivers in DFU, of the given kind or of any kind (null).
        /// </summary>
        private static List<string> DfuPorts(TRIGNO_TYPE? type)
        {
            return SerialPort.GetPortNames().Where(port =>
            {
                var product = UsbAttribute(port, "product");
                return product.Contains("DFU", StringComparison.OrdinalIgnoreCase) && (type == null || IsKind(product, type.Value));
            }).ToList();
        }

        /// <summary>
        /// Sends a command and reads its reply; true when the reply has the command's type and a
        /// SUCCESS status.
        /// </summary>
        private static bool Exchange(SerialPort serial, PACKET_TYPE type, byte[] payload)
        {
            var command = BaseComms.BuildCommand(type, payload.Length, payload);
            serial.Write(command, 0, command.Length);
            var header = new byte[BaseComms.ReplyHeaderLength];
            if (ReadAll(serial, header, header.Length) < header.Length || header[0] != (byte)type)
                return false;
            var reply = new byte[BaseComms.PayloadLength(header)];
            return ReadAll(serial, reply, reply.Length) == reply.Length && BaseComms.ToResult(header[1]) == BaseComms.SEND_COMMAND_RESULT.SUCCESS;
        }

        /// <summary>
        /// Reads until count bytes came or the read timeout ran out; returns the number read.
        /// </summary>
        private static int ReadAll(SerialPort serial, byte[] buf, int count)
        {
            var got = 0;
            try
            {
                while (got < count)
                    got += serial.Read(buf, got, count - got);
            }
            catch (TimeoutException)
            {
            }
            return got;
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// An attribute file of the USB device behind a serial port (Linux sysfs), or "".
        /// </summary>
        private static string UsbAttribute(string port, string attribute)
        {
            try
            {
                var tty = new DirectoryInfo("/sys/class/tty/" + Path.GetFileName(port));
                var dir = (tty.ResolveLinkTarget(true) as DirectoryInfo ?? tty).FullName;
                for (var device = new DirectoryInfo(Path.Combine(dir, "device")).ResolveLinkTarget(true) as DirectoryInfo; device != null; device = device.Parent)
                {
                    if (File.Exists(Path.Combine(device.FullName, "idVendor")))
                        return File.ReadAllText(Path.Combine(device.FullName, attribute)).Trim();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            return "";
        }
    }
}
