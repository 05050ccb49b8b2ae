using System;
using System.Collections.Generic;

using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSensorInfoVersions
{
    internal class TrignoSensorInfoV3 : VersionedJsonModel<TrignoSensorInfoLocalMemory>
    {
        // All changes to TrignoSystemState must be additive unless the system is versioned.  
        //      If non-additive changes need to be made, the model version should be incremented
        //      and the reading code should know how to interpret older versions

        public int SensorId { get; set; }
        public string SensorName { get; set; }
        public List<string> ChannelNames { get; set; }
        /// <summary>
        /// IsSelected and PairNumber were added in version 3.
        /// </summary>
        public bool IsSelected { get; set; }

        public int StickerNumber { get; set; }

        public int SlotNumber { get; set; }

        public int PairNumber { get; set; }

        public int ModeNumber { get; set; } // mode number a.k.a Amplitude Range Base

        public bool IsDio0Enabled { get; set; }

        public bool IsDio1Enabled { get; set; }

        public bool IsDio6Enabled { get; set; }

        public bool IsQuarantined { get; set; }

        public int SegmentNumber { get; set; }

        public int IndexNumber { get; set; }

        private static readonly int VERSION = 3;

        public TrignoSensorInfoV3()
            : base(VERSION)
        {

        }

        internal override TrignoSensorInfoLocalMemory ConvertToLatestModelVersion()
        {
            // All the fields of the current model exist in V3, so this conversion needs no
            // defaults.
            return new TrignoSensorInfoLocalMemory(SensorId, SensorName, ChannelNames, IsSelected, StickerNumber, SlotNumber, PairNumber, ModeNumber, IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber);
        }
    }
}
