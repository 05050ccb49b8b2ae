/*
 * Older stored form of a TrignoSensorInfo with twelve values, leaving out the selection flag and
 * pair number that the current model keeps. Conversion to the API object supplies those two
 * itself, so this layout can be written and read back without them.
 */
using SolmeLix.Utils.Trigno.MemoryManager;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem
{
    internal class TrignoSensorInfoLocalMemory_2_0_1
    {
        public TrignoSensorInfoLocalMemory_2_0_1(TrignoSensorInfo sensor) : 
            this(sensor.SID, sensor.Name, sensor.ChannelNames, sensor.StickerNumber, sensor.SlotNumber, sensor.Mode,
                sensor.Dio_0, sensor.Dio_1, sensor.Dio_6, sensor.qFlag, sensor.SegmentNumber, sensor.IndexNumber) { }

        public TrignoSensorInfoLocalMemory_2_0_1(int sensorId, string sensorName, List<string> channelNames, int stickerNumber,
            int slotNumber, int modeNumber, bool isDio0Enabled, bool isDio1Enabled, bool isDio6Enabled, bool isQuarantined,
            int segmentNumber, int indexNumber)
        {
            // Version 2 here, one below TrignoSensorInfoLocalMemory's 3.
            Version = 2;
            SensorId = sensorId;
            SensorName = sensorName;
            ChannelNames = channelNames;
            StickerNumber = stickerNumber;
            SlotNumber = slotNumber;
            ModeNumber = modeNumber;
            IsDio0Enabled = isDio0Enabled;
            IsDio1Enabled = isDio1Enabled;
            IsDio6Enabled = isDio6Enabled;
            IsQuarantined = isQuarantined;
            SegmentNumber = segmentNumber;
            IndexNumber = indexNumber;
        }

        public int Version { get; set; }
        public int SensorId { get; }
        public string SensorName { get; }
        public List<string> ChannelNames { get; }
        public int StickerNumber { get; }
        public int SlotNumber { get; }
        public int ModeNumber { get; }
        public bool IsDio0Enabled { get; }
        public bool IsDio1Enabled { get; }
        public bool IsDio6Enabled { get; }
        public bool IsQuarantined { get; }
        public int SegmentNumber { get; }
        public int IndexNumber { get; }

        /// <summary>
        /// Every sensor comes back with isSelected true and pair number -1, since neither is
        /// stored; a sensor that was unselected when written therefore reads back as selected.
        /// </summary>
        public TrignoSensorInfo ToApi() =>
            new TrignoSensorInfo(SensorId, SensorName, ChannelNames, true, StickerNumber, SlotNumber, -1, ModeNumber,
                IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber);
    }
}
