/*
 * JSON settings shape. Default builds a new instance on every call: version 1, base memory
 * enabled, not read-only.
 */
using SolmeLix.DataSources;
using Newtonsoft.Json;
using System;

namespace SolmeLix.LocalMemory.Settings.Storage.Json
{
    internal class SettingsJsonModel : ISettings
    {
        public static SettingsJsonModel Default
        {
            get
            {
                return new SettingsJsonModel();
            }
        }

        private const int CURRENT_VERSION = 1;

        public int Version { get; set; } = CURRENT_VERSION;

        public bool IsBaseMemoryEnabled { get; set; } = true;

        public bool IsBaseMemoryReadOnly { get; set; }
    }
}
