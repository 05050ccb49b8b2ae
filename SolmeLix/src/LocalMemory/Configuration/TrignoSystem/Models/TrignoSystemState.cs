/*
 * Root object of the state file: a version 1 list of sensor records. The parameterless form is the
 * empty default file, and the array form converts each API sensor.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.Models
{
    internal class TrignoSystemState : IVersionedModel
    {
        public TrignoSystemState() : this(new List<SensorInfo>())
        {
        }
        public TrignoSystemState(SolmeLix.Utils.Trigno.MemoryManager.TrignoSensorInfo[] sensors)
            : this(sensors.Select(s => new SensorInfo(s)).ToList())
        {
        }

        public int Version { get; } = 1;

        public TrignoSystemState(List<SensorInfo> sensors)
        {
            Sensors = sensors;
        }

        public List<SensorInfo> Sensors { get; }
    }
}
