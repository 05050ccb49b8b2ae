using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSensorInfoVersions
{
    internal class TrignoSensorInfoV1 : VersionedJsonModel<TrignoSensorInfoLocalMemory>
    {
        // All changes to TrignoSystemState must be additive unless the system is versioned.  
        //      If non-additive changes need to be made, the model version should be incremented
        //      and the reading code should know how to interpret older versions

        public int SensorId { get; set; }

        /// <summary>
        /// A V1 file has no name, channel names, selection or pair number; they get defaults when
        /// the sensor is converted.
        /// </summary>
        public int StickerNumber { get; set; }

        public int SlotNumber { get; set; }

        public int ModeNumber { get; set; }

        public bool IsDio0Enabled { get; set; }

        public bool IsDio1Enabled { get; set; }

        public bool IsDio6Enabled { get; set; }

        public bool IsQuarantined { get; set; }

        public int SegmentNumber { get; set; }

        public int IndexNumber { get; set; }
        private static readonly int VERSION = 1;

        public TrignoSensorInfoV1()
            : base(VERSION)
        {

        }

        internal override TrignoSensorInfoLocalMemory ConvertToLatestModelVersion()
        {
            // Filled-in defaults: an empty name, null channel names, selected set to true, and a
            // pair number of -1.
            return new TrignoSensorInfoLocalMemory(SensorId, "", null, true, StickerNumber, SlotNumber, -1, ModeNumber, IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber); 
                
        }
    }
}
