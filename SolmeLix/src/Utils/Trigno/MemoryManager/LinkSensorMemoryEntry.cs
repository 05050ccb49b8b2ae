/*
 * Holds one Link sensor's remembered settings as two packed bytes. In the device-type byte, bit 7
 * is the BLE flag and the low bits are the type; in the sensor-data byte, bit 7 is the lock flag
 * and the low bits are the mode. An entry is built either from separate values, which go through
 * Update, or from a raw byte array whose first two bytes are split into a flag and a 7-bit value.
 * The properties read the parts back or repack them.
 */
using System.Collections.Generic;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    internal class LinkSensorMemoryEntry : MemoryEntry
    {
        internal byte DeviceType => SensorDeviceTypeMask.DeviceType();
        internal byte SensorData => SensorDataMask.SensorData();
        internal bool IsBLE => SensorDeviceTypeMask.isBLE;
        internal bool IsLocked => SensorDataMask.isLocked;
        internal byte Mode => SensorDataMask.Mode;


        private DeviceTypeMask SensorDeviceTypeMask = new DeviceTypeMask();
        private LinkSensorDataMask SensorDataMask = new LinkSensorDataMask();
        /// <summary>
        /// Field initializers create default masks first; Update then replaces both with the given
        /// values.
        /// </summary>
        public LinkSensorMemoryEntry(int sid, string name, List<string> channelNames, bool isSelected, int SegmentNumber, int IndexNumber, bool isBLE, byte deviceType, bool isLocked, byte mode)
            :
            base(sid, name, channelNames, isSelected, SegmentNumber, IndexNumber)
        {
            Update(isBLE, deviceType, isLocked, mode);
        }
        /// <summary>
        /// Only fullSensorData[0] and [1] are read, so the array needs at least two bytes. For
        /// example, a first byte of 0x85 gives isBLE true and type 5.
        /// </summary>
        public LinkSensorMemoryEntry(int sid, string name, List<string> channelNames, bool isSelected, int SegmentNumber, int IndexNumber, byte[] fullSensorData) :
            base(sid, name, channelNames, isSelected, SegmentNumber, IndexNumber)
        {
            SensorDeviceTypeMask = new DeviceTypeMask();
            SensorDeviceTypeMask = DeviceTypeMask.Fill((fullSensorData[0] >= 128), (byte)((int)fullSensorData[0] & 127));
            SensorDataMask = new LinkSensorDataMask();
            SensorDataMask = LinkSensorDataMask.Fill((fullSensorData[1] >= 128), (byte)((int)fullSensorData[1] & 127));

        }
        internal void Update(bool isBLE, byte deviceType, bool isLocked, byte mode)
        {
            SensorDeviceTypeMask = DeviceTypeMask.Fill(isBLE, deviceType);
            SensorDataMask = LinkSensorDataMask.Fill(isLocked, mode);
        }

        private class DeviceTypeMask
        {
            public bool isBLE = true;
            public byte Type;

            public static DeviceTypeMask Fill(bool isBLE, byte deviceType)
            {
                return new()
                {
                    isBLE = isBLE,
                    Type = deviceType,
                };
            }
            /// <summary>
            /// Puts the flag in bit 7 and adds Type; for isBLE true and Type 5 this returns 133.
            /// </summary>
            internal byte DeviceType()
            {
                byte data = 0;
                if (isBLE)
                    data += 128;
                data += Type;
                return data;
            }
        }

        private class LinkSensorDataMask
        {
            public bool isLocked = true;

            public byte Mode;

            public static LinkSensorDataMask Fill(bool isLocked, byte mode)
            {
                return new()
                {
                    isLocked = isLocked,
                    Mode = mode
                };
            }
            internal byte SensorData()
            {
                byte data = 0;
                if (isLocked)
                    data += 128;
                data += Mode;
                return data;
            }
        }
    }
}
