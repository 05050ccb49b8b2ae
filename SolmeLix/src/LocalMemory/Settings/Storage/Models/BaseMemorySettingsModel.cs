using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Settings.Storage.Models;
using System;

namespace SolmeLix.LocalMemory.Settings.Storage.Models
{
    /// <summary>
    /// Model for base memory settings for the API
    /// </summary>
    internal class BaseMemorySettingsModel : IVersionedModel, ISettings
    {
        /// <summary>
        /// The defaults are base memory enabled and writable; the settings file is created with
        /// these values when none exists.
        /// </summary>
        public BaseMemorySettingsModel() : this(true, false) { }
        /// <summary>
        /// What is the version of this model
        /// </summary>
        public int Version { get; set; } = 2;
        /// <param name="isBaseMemoryEnabled">The value of the setting</param>
        /// <param name="isBaseMemoryReadOnly">The readonly value of the setting</param>
        public BaseMemorySettingsModel(bool isBaseMemoryEnabled, bool isBaseMemoryReadOnly) 
        { 
            this.IsBaseMemoryEnabled = isBaseMemoryEnabled;
            this.IsBaseMemoryReadOnly = isBaseMemoryReadOnly;
        }
        /// <summary>
        /// Flag indicating if isBaseMemoryEnabled is enabled
        /// </summary>
        public bool IsBaseMemoryEnabled {  get; set; }
        /// <summary>
        /// Flag indicating if isBaseMemoryReadOnly is enabled
        /// </summary>
        public bool IsBaseMemoryReadOnly { get; set; }
    }
}
