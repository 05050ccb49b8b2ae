using System.Collections.Generic;

using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSensorInfoVersions
{
    internal class TrignoSensorInfoV2 : VersionedJsonModel<TrignoSensorInfoLocalMemory>
    {
        // All changes to TrignoSystemState must be additive unless the system is versioned.  
        //      If non-additive changes need to be made, the model version should be incremented
        //      and the reading code should know how to interpret older versions

        public int SensorId { get; set; }
        /// <summary>
        /// SensorName and ChannelNames were added in version 2.
        /// </summary>
        public string SensorName { get; set; }
        public List<string> ChannelNames { get; set; }

        public int StickerNumber { get; set; }

        public int SlotNumber { get; set; }

        public int ModeNumber { get; set; }

        public bool IsDio0Enabled { get; set; }

        public bool IsDio1Enabled { get; set; }

        public bool IsDio6Enabled { get; set; }

        public bool IsQuarantined { get; set; }

        public int SegmentNumber { get; set; }

        public int IndexNumber { get; set; }

        private static readonly int VERSION = 2;

        public TrignoSensorInfoV2()
            : base(VERSION)
        {

        }

        internal override TrignoSensorInfoLocalMemory ConvertToLatestModelVersion()
        {
            // The V2 format has no selection or pair number, so the sensor comes out selected and
            // with a pair number of -1.
            return new TrignoSensorInfoLocalMemory(SensorId, SensorName, ChannelNames, true, StickerNumber, SlotNumber, -1, ModeNumber, IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber);
        }
    }
}
