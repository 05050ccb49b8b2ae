using System.Collections.Generic;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    /// <summary>
    /// The SDK-side view of a Link memory entry. It mirrors LinkSensorMemoryEntry: the BLE flag and
    /// device type, the lock flag and the mode.
    /// </summary>
    internal class LinkSensorInfo : SensorInfo
    {
        public bool IsBLE;
        public byte DeviceType;
        public bool IsLocked;
        public byte Mode;

        public LinkSensorInfo(int sid, string name, List<string> channelNames, bool isSelected, bool isBLE, byte deviceType, bool isLocked, byte mode, int segmentNumber, int indexNumber)
            : base(sid, name, channelNames, isSelected, segmentNumber, indexNumber)
        {
            IsBLE = isBLE;
            DeviceType = deviceType;
            IsLocked = isLocked;
            Mode = mode;
        }
    }
}
