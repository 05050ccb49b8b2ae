/*
 * Version 1 reader model for one stored link sensor: its settable properties mirror the ten values
 * of LinkSensorInfoLocalMemory and are passed to that constructor unchanged.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.LinkSensorInfoVersions
{
    internal class LinkSensorInfoV1 : VersionedJsonModel<LinkSensorInfoLocalMemory>
    {
        /// <summary>
        /// Private, unlike the internal VERSION constants of the trigger reader models.
        /// </summary>
        private const int VERSION = 1;

        public LinkSensorInfoV1() : base(VERSION) { }

        public int SensorId { get; set; }
        public string SensorName { get; set; }
        public List<string> ChannelNames { get; set; }
        public bool IsSelected { get; set; }
        public bool IsBLE { get; set; }
        public byte DeviceType { get; set; }
        public bool IsLocked { get; set; }
        public byte Mode { get; set; }
        public int SegmentNumber { get; set; }
        public int IndexNumber { get; set; }

        /// <summary>
        /// The order must match the constructor: DeviceType and Mode are both bytes and several
        /// bools sit side by side, so a swap still compiles.
        /// </summary>
        internal override LinkSensorInfoLocalMemory ConvertToLatestModelVersion() =>
            new LinkSensorInfoLocalMemory(SensorId, SensorName, ChannelNames, IsSelected, IsBLE, DeviceType, IsLocked, Mode,
                SegmentNumber, IndexNumber);
    }
}
