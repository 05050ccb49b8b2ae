/*
 * Top-level model that TriggerStorage.Write hands to the JSON file writer. Built from a
 * CentroTriggerConfiguration, it replaces each nested trigger and the beacon sync with its own
 * versioned write model and copies the four flags. Every nested write model carries its own
 * Version, matching the per-type numbers the reader converters switch on.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Triggers;

namespace SolmeLix.LocalMemory.Configuration.Trigger.WriterModels
{
    internal class WriterTriggerConfiguration : IVersionedModel
    {
        /// <summary>
        /// Fixed at 1, the only number TriggerConfigurationJsonConverter accepts.
        /// </summary>
        public int Version { get; } = 1;

        public WriterTriggerConfiguration(CentroTriggerConfiguration triggerConfiguration)
        {
            // Each nested object is wrapped only when present; a null one is written as null
            // rather than passed to a constructor that reads its fields.
            InputTrigger = triggerConfiguration.InputTrigger == null
                ? null
                : new WriterInputTrigger(triggerConfiguration.InputTrigger);
            StartOutputTrigger = triggerConfiguration.StartOutputTrigger == null
                ? null
                : new WriterOutputTrigger(triggerConfiguration.StartOutputTrigger);
            StopOutputTrigger = triggerConfiguration.StopOutputTrigger == null
                ? null
                : new WriterOutputTrigger(triggerConfiguration.StopOutputTrigger);
            IsEventButton1Enabled = triggerConfiguration.IsEventButton1Enabled;
            IsEventButton2Enabled = triggerConfiguration.IsEventButton2Enabled;
            BeaconSync = triggerConfiguration.BeaconSync == null
                ? null
                : new WriterBeaconSync(triggerConfiguration.BeaconSync);
            IsStartInputTriggerEnabled = triggerConfiguration.IsStartInputTriggerEnabled;
            IsStopInputTriggerEnabled = triggerConfiguration.IsStopInputTriggerEnabled;
        }

        public WriterInputTrigger InputTrigger { get; set; }
        public WriterOutputTrigger StartOutputTrigger { get; set; }
        public WriterOutputTrigger StopOutputTrigger { get; set; }
        public WriterBeaconSync BeaconSync { get; set; }
        public bool IsEventButton1Enabled { get; set; }
        public bool IsEventButton2Enabled { get; set; }
        public bool IsStartInputTriggerEnabled { get; set; }
        public bool IsStopInputTriggerEnabled { get; set; }
    }
}
