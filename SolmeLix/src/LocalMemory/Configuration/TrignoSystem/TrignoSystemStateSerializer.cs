using SolmeLix.Utils.Trigno.MemoryManager;
using System.Linq;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem
{
    // This class provides the ability to read and write the system state from the System State Storage class.
    // This class is needed to translate between internal models and external models
    internal class TrignoSystemStateSerializer : ISystemStateSerializer<TrignoSensorInfo>
    {
        /// <summary>
        /// This is the store for the current Trigno sensor format. The older 2.0.1 format has its
        /// own serializer.
        /// </summary>
        private readonly DeviceSystemStateStorage<Models.SensorInfoLocalMem.TrignoSensorInfoLocalMemory> _systemStateStorage;

        internal TrignoSystemStateSerializer(DeviceSystemStateStorage<Models.SensorInfoLocalMem.TrignoSensorInfoLocalMemory> storage)
        {
            _systemStateStorage = storage;
        }


        /// <summary>
        /// The stored sensors are converted to API types in the order they are saved.
        /// </summary>
        TrignoSensorInfo[] ISystemStateSerializer<TrignoSensorInfo>.Read()
        {
            return _systemStateStorage.Read().Sensors
                .Select(s => s.ToApi())
                .ToArray();
        }

        /// <summary>
        /// The whole saved state is replaced by this sensor list, not merged with it.
        /// </summary>
        void ISystemStateSerializer<TrignoSensorInfo>.Write(TrignoSensorInfo[] sensors)
        {
            _systemStateStorage.Write(
                Models.SystemStateLocalMem.TrignoSystemStateLocalMemory.CreateTrignoSystemState(sensors)
            );
        }

        /// <summary>
        /// Deleting removes the file; CreateIfBlank can later write an empty state again.
        /// </summary>
        void ISystemStateSerializer<TrignoSensorInfo>.Delete()
        {
            _systemStateStorage.Delete();
        }

        /// <summary>
        /// Creates a file if it does not already exist.
        /// </summary>
        void ISystemStateSerializer<TrignoSensorInfo>.CreateIfBlank()
        {
            _systemStateStorage.CreateIfBlank();
        }
    }
}
