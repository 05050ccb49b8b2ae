/*
 * Version 1 JSON shape of an output trigger, holding its type, channel settings and pulse
 * duration, and converting them into an OutputTrigger.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.OutputTriggerVersions
{
    internal class OutputTriggerV1 : VersionedJsonModel<OutputTrigger>
    {
        internal const int VERSION = 1;

        public OutputTriggerV1() : base(VERSION) { }

        public OutputTrigger.OutputTriggerType Type { get; set; }
        public TriggerChannelSettings ChannelSettings { get; set; }
        /// <summary>
        /// Stored as int, unlike the byte pulse counts of input triggers.
        /// </summary>
        public int PulseDuration { get; set; }

        internal override OutputTrigger ConvertToLatestModelVersion() =>
            new OutputTrigger(Type, ChannelSettings, PulseDuration);
    }
}
