/*
 * Reader for version 2 sensor records. It has the same fields as SensorInfo, but with setters so
 * the JSON reader can fill it before the upgrade.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.SensorInfoVersions
{
    internal class SensorInfoV2 : VersionedJsonModel<SensorInfo>
    {
        private const int VERSION = 2;

        public SensorInfoV2() : base(VERSION)
        {
        }

        public int SensorId { get; set; }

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

        internal override SensorInfo ConvertToLatestModelVersion()
        {
            // Version 2 is the current layout, so the upgrade copies each property in constructor
            // order; the channel list instance is passed on unchanged.
            return new SensorInfo(SensorId, SensorName, ChannelNames, StickerNumber, SlotNumber, ModeNumber, IsDio0Enabled, IsDio1Enabled, IsDio6Enabled, IsQuarantined, SegmentNumber, IndexNumber);
        }
    }
}
