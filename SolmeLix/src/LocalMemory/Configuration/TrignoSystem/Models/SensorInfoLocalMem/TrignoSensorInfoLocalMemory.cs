/*
 * Stored form of one TrignoSensorInfo carrying fourteen values, including selection, pair number
 * and three DIO flags. The wrapping constructor reads them off the sensor, renaming Mode to
 * ModeNumber, each Dio_n to IsDionEnabled and qFlag to IsQuarantined; ToApi passes them back to
 * the TrignoSensorInfo constructor in the same order.
 */
using SolmeLix.Utils.Trigno.MemoryManager;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem
{
    internal class TrignoSensorInfoLocalMemory
    {
        public TrignoSensorInfoLocalMemory(TrignoSensorInfo sensor) : 
            this(sensor.SID, sensor.Name, sensor.ChannelNames, sensor.IsSelected, sensor.StickerNumber, sensor.SlotNumber,
                sensor.PairNumber, sensor.Mode, sensor.Dio_0, sensor.Dio_1, sensor.Dio_6, 
                sensor.qFlag, sensor.SegmentNumber, sensor.IndexNumber) { }

        public TrignoSensorInfoLocalMemory(int sensorId, string sensorName, List<string> channelNames, bool isSelected, 
            int stickerNumber, int slotNumber, int pairNumber, int modeNumber, bool isDio0Enabled, bool isDio1Enabled, 
            bool isDio6Enabled, bool isQuarantined, int segmentNumber, int indexNumber)
        {
            // Set to 3, while TrignoSensorInfoLocalMemory_2_0_1 sets 2; Version keeps a public
            // setter though every other property is get-only.
            Version = 3;
            SensorId = sensorId;
            SensorName = sensorName;
            ChannelNames = channelNames;
            IsSelected = isSelected;
            // Sticker, slot and pair numbers are copied as given, with no range check.
            StickerNumber = stickerNumber;
            SlotNumber = slotNumber;
            PairNumber = pairNumber;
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
        public bool IsSelected { get; }
        public int StickerNumber { get; }
        public int SlotNumber { get; }
        public int PairNumber { get; }
        public int ModeNumber { get; }
        public bool IsDio0Enabled { get; }
        public bool IsDio1Enabled { get; }
        public bool IsDio6Enabled { get; }
        public bool IsQuarantined { get; }
        public int SegmentNumber { get; }
        public int IndexNumber { get; }

        /// <summary>
        /// Arguments match the TrignoSensorInfo constructor by position only; many neighbouring
        /// parameters share int or bool types, so a swap would still compile.
        /// </summary>
        public TrignoSensorInfo ToApi() =>
            new TrignoSensorInfo(SensorId, SensorName, ChannelNames, IsSelected, StickerNumber, SlotNumber, PairNumber,
                ModeNumber, IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber);
    }
}
