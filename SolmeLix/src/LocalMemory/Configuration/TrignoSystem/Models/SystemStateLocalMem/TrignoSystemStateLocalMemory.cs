/*
 * Stored list of current-format Trigno sensor records under container version 1, made from an API
 * sensor array.
 */
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.Utils.Trigno.MemoryManager;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem
{
    internal class TrignoSystemStateLocalMemory : SystemStateLocalMemory<TrignoSensorInfoLocalMemory>
    {
        public TrignoSystemStateLocalMemory(List<TrignoSensorInfoLocalMemory> sensors) : base(sensors) => Version = 1;

        /// <summary>
        /// Sensors are converted in array order; a null array produces an empty list instead of
        /// null.
        /// </summary>
        public static TrignoSystemStateLocalMemory CreateTrignoSystemState(TrignoSensorInfo[] trignoSensors) => 
            new TrignoSystemStateLocalMemory(trignoSensors?.Select(s => new TrignoSensorInfoLocalMemory(s)).ToList() ?? new List<TrignoSensorInfoLocalMemory>());
    }
}
