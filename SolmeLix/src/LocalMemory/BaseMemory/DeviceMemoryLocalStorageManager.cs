/*
 * Decides when sensor system state is read, written or deleted through a serializer, using two
 * settings read once at construction. Read-only mode blocks creating, saving and deleting;
 * disabled memory blocks loading and saving but not deleting. Loaded sensors go to the
 * MemoryManager with a hash code, and failures are traced, not thrown.
 */
using System;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.LocalMemory.Settings;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno.MemoryManager;

namespace SolmeLix.LocalMemory.BaseMemory;

internal class DeviceMemoryLocalStorageManager<SensorInfoApi>
    where SensorInfoApi : SensorInfo
{
    private readonly ISystemStateSerializer<SensorInfoApi> _systemStateSerializer;

    public DeviceMemoryLocalStorageManager(ISystemStateSerializer<SensorInfoApi> systemStateSerializer, ISettings memorySettings)
    {
        _systemStateSerializer = systemStateSerializer;

        MemoryEnabled = memorySettings.IsBaseMemoryEnabled;
        MemoryReadOnly = memorySettings.IsBaseMemoryReadOnly;

        // Blank storage is created only when writing is allowed, so a read-only setup never
        // creates it.
        if (!MemoryReadOnly)
        {
            _systemStateSerializer.CreateIfBlank();
        }
    }

    public bool MemoryEnabled { get; }

    public bool MemoryReadOnly { get; }

    public bool LoadSystemStateFromStorage(MemoryManager<SensorInfoApi> memoryManager, int hashCode)
    {
        if (MemoryEnabled)
        {
            try
            {
                SensorInfoApi[] sensors = _systemStateSerializer.Read();

                // The result of AssertComponentInformation is returned as is; false is traced
                // first.
                bool LoadSuccess = memoryManager.AssertComponentInformation(hashCode, sensors);

                if (!LoadSuccess)
                {
                    ApiTrace.Message("Failed to assert API device trigno memory");
                }

                return LoadSuccess;
            }
            catch (Exception ex)
            {
                // Read or assert exceptions are traced and fall through to false, the same result
                // as disabled memory.
                ApiTrace.Message($"Could not load system state from file.\n{ex}");
            }
        }

        return false;
    }

    public bool SaveSystemStateToStorage(SensorInfoApi[] sensors)
    {
        if (MemoryEnabled && !MemoryReadOnly)
        {
            try
            {
                _systemStateSerializer.Write(sensors);
                return true;
            }
            catch (Exception ex)
            {
                ApiTrace.Message($"Could not save system state to file.\n{ex}");
            }
        }

        return false;
    }

    public bool DeleteSystemStateStorage()
    {
        // Unlike load and save, deletion does not check MemoryEnabled; only read-only mode
        // prevents it.
        if (!MemoryReadOnly)
        {
            _systemStateSerializer.Delete();
            return true;
        }

        return false;
    }
}
