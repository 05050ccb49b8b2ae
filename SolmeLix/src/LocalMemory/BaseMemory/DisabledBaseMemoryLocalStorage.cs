/*
 * Stands in when memory is off: load and save do nothing, and IsMemoryEnabled reports the flag
 * passed to the constructor, so callers can still query it.
 */
using SolmeLix.DataSources;

namespace SolmeLix.LocalMemory.BaseMemory
{
    internal class DisabledBaseMemoryLocalStorage : IBaseMemoryLocalStorage
    {
        public DisabledBaseMemoryLocalStorage(bool memoryEnable)
        {
            IsMemoryEnabled = memoryEnable;
        }

        public bool IsMemoryEnabled { get; }

        public void LoadSystemStateFromStorage(TrignoRfDataSource rfds)
        {
            // This should be empty
        }

        public void SaveSystemStateToStorage(TrignoRfDataSource rfds)
        {
            // This should be empty
        }
    }
}
