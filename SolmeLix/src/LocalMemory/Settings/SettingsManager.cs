using System;
using SolmeLix.LocalMemory.Settings.Storage.File;
using SolmeLix.LocalMemory.Settings.Storage.Models;

using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Settings
{
    /// <summary>
    /// An object containing all read/write operations related to handling API settings
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// Constructor for settings object. Will create a default settings file if one cannot be found
        /// </summary>
        public SettingsManager(string dirPath, bool baseMemoryReadOnly = false)
        {
            // Any failure while creating, reading or converting the file is caught, so a damaged
            // settings file never stops start-up.
            try
            {
                var settingsFileStorage = new FileSettingsStorage(dirPath);
                settingsFileStorage.TryInitialize();
                this.Settings = settingsFileStorage.ReadSettings();
                // The OR means the caller can force read-only mode but can never clear a read-only
                // flag that is saved in the file.
                this.Settings.IsBaseMemoryReadOnly |= baseMemoryReadOnly;
            }
            catch (Exception ex)
            {
                // Closing braces are doubled because the trace text may be treated as a format
                // string; a single brace there would break it.
                ApiTrace.Message(ex.ToString().Replace("}", "}}")+"\r\nCould not read settings");
                // On failure the defaults apply (enabled, not read-only), with the
                // baseMemoryReadOnly argument still applied.
                this.Settings = new BaseMemorySettingsModel();
                this.Settings.IsBaseMemoryReadOnly |= baseMemoryReadOnly;
            }

        }

        /// <summary>
        /// Object containing all API settings
        /// </summary>
        public ISettings Settings { get; }
    }
}
