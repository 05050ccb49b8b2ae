/*
 * Container for sensors in the older 2_0_1 record layout, built by converting each API sensor with
 * TrignoSensorInfoLocalMemory_2_0_1.
 */
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.Utils.Trigno.MemoryManager;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem
{
    internal class TrignoSystemStateLocalMemory_2_0_1 : SystemStateLocalMemory<TrignoSensorInfoLocalMemory_2_0_1>
    {
        /// <summary>
        /// The container's Version is 1 while each record inside it reports Version 2.
        /// </summary>
        public TrignoSystemStateLocalMemory_2_0_1(List<TrignoSensorInfoLocalMemory_2_0_1> sensors) : base(sensors) => Version = 1;

        /// <summary>
        /// Null input gives an empty list.
        /// </summary>
        public static TrignoSystemStateLocalMemory_2_0_1 CreateTrignoSystemState_2_0_1(TrignoSensorInfo[] trignoSensors) => 
            new TrignoSystemStateLocalMemory_2_0_1(trignoSensors?.Select(s => new TrignoSensorInfoLocalMemory_2_0_1(s)).ToList() ?? new List<TrignoSensorInfoLocalMemory_2_0_1>());
    }
}
