/*
 * Reader for version 1 sensor records, which have no name or channel list. The JSON reader fills
 * the settable properties, then upgrades the object to the current SensorInfo.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.SensorInfoVersions
{
    internal class SensorInfoV1 : VersionedJsonModel<SensorInfo>
    {
        private const int VERSION = 1;
        public SensorInfoV1() : base(VERSION)
        {
        }

        public int SensorId { get; set; }

        public int StickerNumber { get; set; }

        public int SlotNumber { get; set; }

        public int ModeNumber { get; set; }

        public bool IsDio0Enabled { get; set; }

        public bool IsDio1Enabled { get; set; }

        public bool IsDio6Enabled { get; set; }

        public bool IsQuarantined { get; set; }

        public int SegmentNumber { get; set; }

        public int IndexNumber { get; set; }
        internal override SensorInfo ConvertToLatestModelVersion()
        {
            // The upgrade fills the missing fields with an empty name and a null channel list, so
            // later code sees null ChannelNames for these sensors.
            return new SensorInfo(SensorId, "", null, StickerNumber, SlotNumber, ModeNumber, IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber);
        }
    }
}
