/*
 * Holds Link system-state JSON written at model version 1 and passes version 1 to the base
 * constructor. Sensors is deserialized as stored, with no initializer, so it stays null if the
 * JSON lacks it, and ConvertToLatestModelVersion hands that list straight to the
 * LinkSystemStateLocalMemory constructor.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.LinkSystemStateVersions
{
    internal class LinkSystemStateV1 : VersionedJsonModel<LinkSystemStateLocalMemory>
    {
        private static readonly int VERSION = 1;

        public LinkSystemStateV1()
            : base(VERSION)
        {

        }

        /// <summary>
        /// Sensors that are actively saved in the system
        /// </summary>
        public List<LinkSensorInfoLocalMemory> Sensors { get; set; }

        internal override LinkSystemStateLocalMemory ConvertToLatestModelVersion()
        {
            return new LinkSystemStateLocalMemory(Sensors);
        }
    }
}
