using SolmeLix.Utils;
using SolmeLix.Utils.Trigno.MemoryManager;
using System;
using System.Linq;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem
{
    // This class provides the ability to read and write the system state from the System State Storage class.
    // This class is needed to translate between internal models and external models
    internal class TrignoSystemStateSerializerDeprecated : ISystemStateSerializer<TrignoSensorInfo>
    {
        /// <summary>
        /// Writes still go to the 2.0.1 format, so older software can keep reading its file.
        /// </summary>
        private readonly DeviceSystemStateStorage<Models.SensorInfoLocalMem.TrignoSensorInfoLocalMemory_2_0_1> _systemStateStorage;

        internal TrignoSystemStateSerializerDeprecated(DeviceSystemStateStorage<Models.SensorInfoLocalMem.TrignoSensorInfoLocalMemory_2_0_1> storage)
        {
            _systemStateStorage = storage;
        }


        /// <summary>
        /// This always returns an empty array and never touches the file; saved 2.0.1 data cannot
        /// be loaded through this class.
        /// </summary>
        TrignoSensorInfo[] ISystemStateSerializer<TrignoSensorInfo>.Read()
        {
            //no reader currently exits for deprecated model.
            ApiTrace.Message("No reader model for deprecated 2.0.1 system state");
            // An empty result is given here instead of an exception, so callers see no saved
            // sensors.
            return Array.Empty<TrignoSensorInfo>();
        }

        /// <summary>
        /// The sensors are turned into the 2.0.1 model before writing; fields that model lacks are
        /// dropped.
        /// </summary>
        void ISystemStateSerializer<TrignoSensorInfo>.Write(TrignoSensorInfo[] sensors)
        {
            _systemStateStorage.Write(
                Models.SystemStateLocalMem.TrignoSystemStateLocalMemory_2_0_1.CreateTrignoSystemState_2_0_1(sensors)
            );
        }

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
