using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using SolmeLix.LocalMemory;

namespace SolmeLix.LocalMemory
{
    /// <summary>
    /// The attribute hides this class from editor completion lists; it has no effect on how the
    /// code runs.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class LocalMemory : ILocalMemory
    {
        /// <summary>
        /// The directory where the saved data is persisted.
        /// </summary>
        public string LocalDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evrelix, Inc", "Trigno Discover", "BaseMemory");

        /// <summary>
        /// Base Memory Constructor
        /// </summary>
        internal LocalMemory(string? localDirOverride, bool baseMemoryReadOnly = false)
        {
            // An empty override counts the same as null, so the default folder under application
            // data is kept.
            if(!string.IsNullOrEmpty(localDirOverride))
            {
                LocalDirectory = localDirOverride;
            }

            // The folder must exist before the trigger and settings stores are built, because the
            // settings store may write its default file straight away.
            if (!Directory.Exists(LocalDirectory))
            {
                // Create the base memory directory
                Directory.CreateDirectory(LocalDirectory);
            }

            // setup saved setups storage
            this.Trigger = new SolmeLix.LocalMemory.Configuration.Trigger.TriggerStorage(filePath: Path.Combine(LocalDirectory, "triggers.json"));
            // The settings file name is passed as the dirPath argument; SettingsManager uses it as
            // the full path of the file.
            this.Settings = new SolmeLix.LocalMemory.Settings.SettingsManager(Path.Combine(LocalDirectory, "settings.json"), baseMemoryReadOnly);


        }
        /// <summary>
        /// Contains Base Memory Methods used to work with saved Evrelix DTrigger Configurations
        /// </summary>
        public SolmeLix.LocalMemory.Configuration.Trigger.TriggerStorage Trigger { get; }

        /// <summary>
        /// Contains Base Memory Methods used to work with saved Evrelix Trigno RF System States
        /// </summary>
        public SolmeLix.LocalMemory.Configuration.TrignoSystem.DeviceSystemStateStorage<SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem.TrignoSensorInfoLocalMemory> TrignoRfSystemState { get; set; }

        /// <summary>
        /// Contains Base Memory Methods used to work with saved Evrelix Trigno RF System States used in HiveAPI 2.0.1
        /// </summary>
        public SolmeLix.LocalMemory.Configuration.TrignoSystem.DeviceSystemStateStorage<SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem.TrignoSensorInfoLocalMemory_2_0_1> TrignoRfSystemStateDeprecated { get; set; }


        /// <summary>
        /// Contains Base Memory Methods used to work with saved Evrelix Trigno Link System States
        /// </summary>
        public SolmeLix.LocalMemory.Configuration.TrignoSystem.DeviceSystemStateStorage<SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem.LinkSensorInfoLocalMemory> TrignoLinkSystemState { get; set; }

        /// <summary>
        /// Object used to manage settings read/writes
        /// </summary>
        public SolmeLix.LocalMemory.Settings.SettingsManager Settings { get; }

    }
}
