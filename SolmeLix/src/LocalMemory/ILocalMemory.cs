/*
 * Groups local storage behind a directory path: trigger storage, settings, and system-state stores
 * typed by sensor-info model, with separate stores for Trigno RF, an older Trigno RF model and
 * Trigno Link.
 */
using SolmeLix.LocalMemory.Configuration.Trigger;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.LocalMemory.Settings;

namespace SolmeLix.LocalMemory
{
    internal interface ILocalMemory
    {
        string LocalDirectory { get; }

        TriggerStorage Trigger { get; }

        DeviceSystemStateStorage<TrignoSensorInfoLocalMemory> TrignoRfSystemState { get; set; }

        DeviceSystemStateStorage<TrignoSensorInfoLocalMemory_2_0_1> TrignoRfSystemStateDeprecated { get; set; }

        DeviceSystemStateStorage<LinkSensorInfoLocalMemory> TrignoLinkSystemState { get; set; }

        SettingsManager Settings { get; }
    }
}
