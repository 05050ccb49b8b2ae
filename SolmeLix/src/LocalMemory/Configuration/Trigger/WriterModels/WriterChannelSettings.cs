/*
 * Version 1 write model for channel settings, storing a voltage flag and a channel index.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels
{
    internal class WriterChannelSettings : IVersionedModel
    {
        public int Version { get; } = 1;

        public WriterChannelSettings(TriggerChannelSettings channelSettings)
        {
            // True only when Voltage equals 0; every other Voltage value is written as false.
            Is5Volts = channelSettings.Voltage == 0;
            ChannelIndex = channelSettings.ChannelNumber;
        }

        public bool Is5Volts { get; set; }
        public byte ChannelIndex { get; set; }
    }
}
