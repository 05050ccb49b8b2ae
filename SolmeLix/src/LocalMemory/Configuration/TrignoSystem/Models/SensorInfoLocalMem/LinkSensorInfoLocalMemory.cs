/*
 * Stored form of one LinkSensorInfo: the first constructor copies ten values from the API object,
 * and ToApi rebuilds a LinkSensorInfo from them in the same order. Version is set to 1 on every
 * construction, and every other property is get-only, so only the constructors assign them.
 */
using SolmeLix.Utils.Trigno.MemoryManager;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem
{
    internal class LinkSensorInfoLocalMemory
    {
        public LinkSensorInfoLocalMemory(LinkSensorInfo sensor) : 
            this(sensor.SID, sensor.Name, sensor.ChannelNames, sensor.IsSelected, sensor.IsBLE, sensor.DeviceType, sensor.IsLocked,
                sensor.Mode, sensor.SegmentNumber, sensor.IndexNumber) { }

        /// <summary>
        /// Reader models such as LinkSensorInfoV1 call this constructor directly with values read
        /// from file.
        /// </summary>
        public LinkSensorInfoLocalMemory(int sensorId, string sensorName, List<string> channelNames, bool isSelected, 
            bool isBLE, byte deviceType, bool isLocked, byte mode, int segmentNumber, int indexNumber)
        {
            Version = 1;
            SensorId = sensorId;
            SensorName = sensorName;
            // The list is kept by reference, not copied, so later changes to the list passed in
            // show up here.
            ChannelNames = channelNames;
            IsSelected = isSelected;
            IsBLE = isBLE;
            DeviceType = deviceType;
            IsLocked = isLocked;
            Mode = mode;
            SegmentNumber = segmentNumber;
            IndexNumber = indexNumber;
        }

        public int Version { get; set; }
        public int SensorId { get; }
        public string SensorName { get; }
        public List<string> ChannelNames { get; }
        public bool IsSelected { get; }
        public bool IsBLE { get; }
        public byte DeviceType { get; }
        public bool IsLocked { get; }
        public byte Mode { get; }
        public int SegmentNumber { get; }
        public int IndexNumber { get; }

        public LinkSensorInfo ToApi() =>
            new LinkSensorInfo(SensorId, SensorName, ChannelNames, IsSelected, IsBLE, DeviceType, IsLocked, Mode, SegmentNumber, IndexNumber);
    }
}
