using SolmeLix.Utils.Trigno.MemoryManager;
using System.Linq;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem
{
    // This class provides the ability to read and write the system state from the System State Storage class.
    // This class is needed to translate between internal models and external models
    internal class LinkSystemStateSerializer : ISystemStateSerializer<LinkSensorInfo>
    {
        /// <summary>
        /// This store works with Link sensor models, not Trigno ones.
        /// </summary>
        private readonly DeviceSystemStateStorage<Models.SensorInfoLocalMem.LinkSensorInfoLocalMemory> _systemStateStorage;

        internal LinkSystemStateSerializer(DeviceSystemStateStorage<Models.SensorInfoLocalMem.LinkSensorInfoLocalMemory> storage)
        {
            _systemStateStorage = storage;
        }


        /// <summary>
        /// The stored sensors are converted to API types in the order they are saved.
        /// </summary>
        LinkSensorInfo[] ISystemStateSerializer<LinkSensorInfo>.Read()
        {
            return _systemStateStorage.Read().Sensors
                .Select(s => s.ToApi())
                .ToArray();
        }

        /// <summary>
        /// The whole saved state is replaced by this sensor list, not merged with it.
        /// </summary>
        void ISystemStateSerializer<LinkSensorInfo>.Write(LinkSensorInfo[] sensors)
        {
            _systemStateStorage.Write(
                Models.SystemStateLocalMem.LinkSystemStateLocalMemory.CreateLinkSystemState(sensors)
            );
        }

        /// <summary>
        /// Deleting removes the file; CreateIfBlank can later write an empty state again.
        /// </summary>
        void ISystemStateSerializer<LinkSensorInfo>.Delete()
        {
            _systemStateStorage.Delete();
        }

        /// <summary>
        /// Creates a file if it does not already exist.
        /// </summary>
        void ISystemStateSerializer<LinkSensorInfo>.CreateIfBlank()
        {
            _systemStateStorage.CreateIfBlank();
        }
    }
}
