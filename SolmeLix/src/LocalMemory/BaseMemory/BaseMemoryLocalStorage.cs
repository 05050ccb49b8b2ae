/*
 * Moves the sensor pairing list between a JSON state file and the device memory manager of an RF
 * data source. Load reads the stored state, converts each record to the API sensor type and
 * asserts the array into the manager. Save asks the manager to rebuild its array and writes it
 * back. Both paths catch every exception and only trace it, so a bad file never reaches the
 * caller.
 */
using SolmeLix.DataSources;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno.MemoryManager;
using System.Linq;

namespace SolmeLix.LocalMemory.BaseMemory
{
    internal class BaseMemoryLocalStorage : IBaseMemoryLocalStorage
    {
        /// <summary>
        /// Only the first comms object is used; its hash code keys the manager's dictionaries, so
        /// load and save must see the same object.
        /// </summary>
        private const int DEVICE_INDEX = 0;

        private readonly TrignoSystemStateStorage _systemStateStorage;

        public bool IsMemoryEnabled { get; } = true;

        public BaseMemoryLocalStorage(TrignoSystemStateStorage systemStateStorage)
        {
            _systemStateStorage = systemStateStorage;
        }

        public void LoadSystemStateFromStorage(TrignoRfDataSource rfds)
        {
            try
            {
                TrignoSensorInfo[] sensors = _systemStateStorage.Read()
                    .Sensors
                    .Select(s => s.ToApi())
                    .ToArray();

                // A false result means the manager has no pairing dictionary for this hash yet.
                // The profiles are still stored and the manager's mode has already switched to
                // Hybrid.
                if (!rfds.mDeviceMemoryManager.AssertComponentInformation(rfds.mTrignoComms[DEVICE_INDEX].GetHashCode(), sensors))
                {
                    ApiTrace.Message("Failed to assert API device memory");
                }
            }
            catch (System.Exception e)
            {
                ApiTrace.Message($"Could not load Centro system state from file.\n{e.ToString()}");
            }
        }

        public void SaveSystemStateToStorage(TrignoRfDataSource rfds)
        {
            try
            {
                // RetrieveComponentInformation rebuilds the array from pairing memory first; the
                // stored records keep no selection flag or pair number.
                var system = new SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.TrignoSystemState(rfds.mDeviceMemoryManager.RetrieveComponentInformation(
                            rfds.mTrignoComms[DEVICE_INDEX].GetHashCode()));

                _systemStateStorage.Write(system);
            }
            catch (System.Exception e)
            {
                ApiTrace.Message($"Could not save Centro system state to file.\n{e.ToString()}");
            }
        }
    }
}
