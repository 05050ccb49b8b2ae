/*
 * Generic versioned container for a list of stored sensor records; the derived state classes set
 * Version in their constructors and supply the list.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem
{
    internal class SystemStateLocalMemory<SensorInfoLocal> : IVersionedModel
    {
        /// <summary>
        /// Starts with an empty list so Sensors is not null.
        /// </summary>
        public SystemStateLocalMemory() : this(new List<SensorInfoLocal>()) { }

        public SystemStateLocalMemory(List<SensorInfoLocal> sensors) => Sensors = sensors;

        public int Version { get; set; }

        public List<SensorInfoLocal> Sensors { get; set; }
    }
}
