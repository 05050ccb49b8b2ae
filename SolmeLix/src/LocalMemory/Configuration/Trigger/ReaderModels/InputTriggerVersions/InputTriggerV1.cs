/*
 * Version 1 JSON shape of an input trigger: its type, settings for channels A and B and three
 * pulse counts, all copied into a new InputTrigger.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.InputTriggerVersions
{
    internal class InputTriggerV1 : VersionedJsonModel<InputTrigger>
    {
        internal const int VERSION = 1;

        public InputTriggerV1() : base(VERSION) { }

        public InputTrigger.InputTriggerType Type { get; set; }
        public TriggerChannelSettings ChannelASettings { get; set; }
        public TriggerChannelSettings ChannelBSettings { get; set; }
        public byte PulseBeforeStart { get; set; }
        public byte PulseBetweenStartStop { get; set; }
        public byte PulseAfterStop { get; set; }

        /// <summary>
        /// Builds the current InputTrigger from all six values in declaration order; null channel
        /// settings are passed on unchanged.
        /// </summary>
        internal override InputTrigger ConvertToLatestModelVersion() =>
            new InputTrigger(Type, ChannelASettings, ChannelBSettings, PulseBeforeStart, PulseBetweenStartStop, PulseAfterStop);
    }
}
