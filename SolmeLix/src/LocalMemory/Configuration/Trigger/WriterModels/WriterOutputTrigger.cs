/*
 * Version 1 write model for an output trigger, copying its type and pulse duration and wrapping
 * its channel settings.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels
{
    internal class WriterOutputTrigger : IVersionedModel
    {
        public int Version { get; } = 1;

        public WriterOutputTrigger(OutputTrigger outputTrigger)
        {
            Type = outputTrigger.Type;
            // A null channel stays null, so the file records its absence instead of failing inside
            // WriterChannelSettings.
            ChannelSettings = outputTrigger.Channel == null ? null : new WriterChannelSettings(outputTrigger.Channel);
            PulseDuration = outputTrigger.PulseDuration;
        }

        public OutputTrigger.OutputTriggerType Type { get; set; }
        public WriterChannelSettings ChannelSettings { get; set; }
        public int PulseDuration { get; set; }
    }
}
