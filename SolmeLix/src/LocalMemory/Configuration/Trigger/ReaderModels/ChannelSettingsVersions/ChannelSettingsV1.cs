/*
 * Holds the two channel-settings fields of the version 1 JSON layout and turns them into the
 * current TriggerChannelSettings object.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.ChannelSettingsVersions
{
    internal class ChannelSettingsV1 : VersionedJsonModel<TriggerChannelSettings>
    {
        internal const int VERSION = 1;

        public ChannelSettingsV1() : base(VERSION) { }

        public bool Is5Volts { get; set; }
        public byte ChannelIndex { get; set; }

        /// <summary>
        /// Is5Volts and ChannelIndex go to the constructor unchanged.
        /// </summary>
        internal override TriggerChannelSettings ConvertToLatestModelVersion() => new TriggerChannelSettings(Is5Volts, ChannelIndex);
    }
}
