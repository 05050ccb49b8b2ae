/*
 * Stored form of one remembered sensor, tagged with model version 2. The first constructor copies
 * an API sensor's fields under this record's names, and the version readers use the second one.
 * ToApi turns the record back into the API type, which BaseMemoryLocalStorage asserts into the
 * memory manager.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models
{
    internal class SensorInfo : IVersionedModel
    {
        /// <summary>
        /// Maps the API names onto this record: SID to SensorId, Mode to ModeNumber, Dio_0/1/6 to
        /// the DIO flags, qFlag to IsQuarantined.
        /// </summary>
        public SensorInfo(SolmeLix.Utils.Trigno.MemoryManager.TrignoSensorInfo sensor) : this(sensor.SID, 
            sensor.Name,
            sensor.ChannelNames,
            sensor.StickerNumber,
            sensor.SlotNumber,
            sensor.Mode,
            sensor.Dio_0,
            sensor.Dio_1,
            sensor.Dio_6,
            sensor.qFlag,
            sensor.SegmentNumber,
            sensor.IndexNumber)
        {
        }

        /// <summary>
        /// Written with each record; SensorInfoJsonConverter chooses the reader from this number,
        /// so a new layout needs a new version and reader.
        /// </summary>
        public int Version { get; } = 2;

        public SensorInfo(
            int sensorId,
            string sensorName,
            List<string> channelNames,
            int stickerNumber,
            int slotNumber,
            int modeNumber,
            bool isDio0Enabled,
            bool isDio1Enabled,
            bool isDio6Enabled,
            bool isQuarantined,
            int segmentNumber,
            int indexNumber)
        {
            SensorId = sensorId;
            SensorName = sensorName;
            // The list instance is kept as given, not copied, and is null for records upgraded
            // from version 1.
            ChannelNames = channelNames;
            StickerNumber = stickerNumber;
            SlotNumber = slotNumber;
            ModeNumber = modeNumber;
            IsDio0Enabled = isDio0Enabled;
            IsDio1Enabled = isDio1Enabled;
            IsDio6Enabled = isDio6Enabled;
            // When this comes back true through the memory manager's AssertComponentInformation,
            // it sets the manager's unsafe-exit flag.
            IsQuarantined = isQuarantined;
            SegmentNumber = segmentNumber;
            IndexNumber = indexNumber;
        }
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
        /// This record holds no selection flag or pair number: the sensor comes back selected, with
        /// pair number -1.
        /// </summary>
        public SolmeLix.Utils.Trigno.MemoryManager.TrignoSensorInfo ToApi()
        {
            return new SolmeLix.Utils.Trigno.MemoryManager.TrignoSensorInfo(SensorId, 
                SensorName,
                ChannelNames,
                true,
                StickerNumber,
                SlotNumber,
                -1,
                ModeNumber,
                IsDio0Enabled,
                IsDio1Enabled,
                IsDio6Enabled,
                IsQuarantined,
                SegmentNumber,
                IndexNumber);
        }
    }
}
