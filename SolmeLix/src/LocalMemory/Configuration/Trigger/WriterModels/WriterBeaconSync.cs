/*
 * Write-side snapshot of a BeaconSync, tagged as version 1, that copies its values and wraps its
 * channel in a WriterChannelSettings for serialization.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels
{
    internal class WriterBeaconSync : IVersionedModel
    {
        public int Version { get; } = 1;

        public WriterBeaconSync(BeaconSync beaconSync)
        {
            // A missing channel is written as null, because wrapping it would dereference null
            // inside WriterChannelSettings.
            ChannelSettings = beaconSync.Channel == null ? null : new WriterChannelSettings(beaconSync.Channel);
            IsEnabled = beaconSync.IsEnabled;
            Division = beaconSync.Division;
            PeriodModifier = beaconSync.PeriodModifier;
            PhaseShift = beaconSync.PhaseShift;
        }

        public WriterChannelSettings ChannelSettings { get; set; }
        public bool IsEnabled { get; set; }
        public bool Division { get; set; }
        public int PeriodModifier { get; set; }
        public int PhaseShift { get; set; }
    }
}
