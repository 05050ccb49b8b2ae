/*
 * Holds a sensor's stored selection, name, channel names and location as a versioned model
 * serialized with Newtonsoft.Json, with the JSON property order fixed by each Order value.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem
{
    internal abstract class SensorInfoLocalMemory : IVersionedModel
    {
        /// <summary>
        /// Only Version has a setter; every other property is set once by the constructor.
        /// </summary>
        [JsonProperty(Order = 1)]
        public int Version { get; set; }
        [JsonProperty(Order = 2)]
        public int SensorId { get; }
        [JsonProperty(Order = 3)]
        public string SensorName { get; }
        [JsonProperty(Order = 4)]
        public List<string> ChannelNames { get; }
        [JsonProperty(Order = 5)]
        public bool IsSelected { get; }
        /// <summary>
        /// Order values 99 and 100 place SegmentNumber and IndexNumber after any property with a
        /// lower Order, including the five above.
        /// </summary>
        [JsonProperty(Order = 99)]
        public int SegmentNumber { get; }
        [JsonProperty(Order = 100)]
        public int IndexNumber { get; }

        public SensorInfoLocalMemory(int sensorId, string sensorName, List<string> channelNames, bool isSelected,
            int segmentNumber, int indexNumber)
        {
            SensorId = sensorId;
            SensorName = sensorName;
            ChannelNames = channelNames;
            IsSelected = isSelected;
            SegmentNumber = segmentNumber;
            IndexNumber = indexNumber;
        }
    }
}
