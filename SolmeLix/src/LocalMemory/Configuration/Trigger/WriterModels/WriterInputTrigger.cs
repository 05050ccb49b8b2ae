/*
 * Write model for an input trigger, version 1, whose property names and types mirror
 * InputTriggerV1 so the written file has the fields that reader model declares.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels
{
    internal class WriterInputTrigger : IVersionedModel
    {
        public int Version { get; } = 1;

        public WriterInputTrigger(InputTrigger inputTrigger)
        {
            Type = inputTrigger.Type;
            // Each channel is wrapped on its own, so one of A or B can be null while the other is
            // still written.
            ChannelASettings = inputTrigger.ChannelA == null ? null : new WriterChannelSettings(inputTrigger.ChannelA);
            ChannelBSettings = inputTrigger.ChannelB == null ? null : new WriterChannelSettings(inputTrigger.ChannelB);
            // The three pulse values are copied as bytes, matching the reader model's types.
            PulseBeforeStart = inputTrigger.PulseBeforeStart;
            PulseBetweenStartStop = inputTrigger.PulseBetweenStartStop;
            PulseAfterStop = inputTrigger.PulseAfterStop;
        }

        public InputTrigger.InputTriggerType Type { get; set; }
        public WriterChannelSettings ChannelASettings { get; set; }
        public WriterChannelSettings ChannelBSettings { get; set; }
        public byte PulseBeforeStart { get; set; }
        public byte PulseBetweenStartStop { get; set; }
        public byte PulseAfterStop { get; set; }
    }
}
