/*
 * Stored list of link sensors, container version 1, built from an array of API sensors by
 * converting each to LinkSensorInfoLocalMemory.
 */
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.Utils.Trigno.MemoryManager;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem
{
    internal class LinkSystemStateLocalMemory : SystemStateLocalMemory<LinkSensorInfoLocalMemory>
    {
        public LinkSystemStateLocalMemory(List<LinkSensorInfoLocalMemory> sensors) : base(sensors) => Version = 1;

        /// <summary>
        /// A null or empty array yields an empty list, so Sensors is never null on this path.
        /// </summary>
        public static LinkSystemStateLocalMemory CreateLinkSystemState(LinkSensorInfo[] linkSensors) => 
            new LinkSystemStateLocalMemory(linkSensors?.Select(s => new LinkSensorInfoLocalMemory(s)).ToList() ?? new List<LinkSensorInfoLocalMemory>());
    }
}
