/*
 * Holds Trigno system-state JSON written at model version 1 and passes version 1 to the base
 * constructor. Sensors is deserialized as stored, with no initializer, so it stays null if the
 * JSON lacks it, and ConvertToLatestModelVersion hands that list straight to the
 * TrignoSystemStateLocalMemory constructor.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels
{
    internal class TrignoSystemStateV1 : VersionedJsonModel<TrignoSystemStateLocalMemory>
    {
        private static readonly int VERSION = 1;

        public TrignoSystemStateV1()
            : base(VERSION)
        {

        }

        /// <summary>
        /// Sensors that are actively saved in the system
        /// </summary>
        public List<TrignoSensorInfoLocalMemory> Sensors { get; set; }

        internal override TrignoSystemStateLocalMemory ConvertToLatestModelVersion()
        {
            return new TrignoSystemStateLocalMemory(Sensors);
        }
    }
}
