/*
 * Version 1 layout of the top-level trigger configuration: three triggers, beacon sync and four
 * enable flags, copied one by one into a fresh CentroTriggerConfiguration.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Triggers;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.TriggerConfigurationVersions
{
    internal class TriggerConfigurationV1 : VersionedJsonModel<CentroTriggerConfiguration>
    {
        internal const int VERSION = 1;

        public TriggerConfigurationV1() : base(VERSION) { }

        /// <summary>
        /// Nested triggers and beacon sync are held in their current types, so this class does no
        /// version conversion for them.
        /// </summary>
        public InputTrigger InputTrigger { get; set; }
        public OutputTrigger StartOutputTrigger { get; set; }
        public OutputTrigger StopOutputTrigger { get; set; }
        public BeaconSync BeaconSync { get; set; }
        public bool IsEventButton1Enabled { get; set; }
        public bool IsEventButton2Enabled { get; set; }
        public bool IsStartInputTriggerEnabled { get; set; }
        public bool IsStopInputTriggerEnabled { get; set; }

        internal override CentroTriggerConfiguration ConvertToLatestModelVersion()
        {
            // The object is built empty and filled through setters; a property added to
            // CentroTriggerConfiguration must also be copied here, or it keeps the parameterless
            // constructor's value.
            var config = new CentroTriggerConfiguration();
            config.InputTrigger = InputTrigger;
            config.StartOutputTrigger = StartOutputTrigger;
            config.StopOutputTrigger = StopOutputTrigger;
            config.BeaconSync = BeaconSync;
            config.IsEventButton1Enabled = IsEventButton1Enabled;
            config.IsEventButton2Enabled = IsEventButton2Enabled;
            config.IsStartInputTriggerEnabled = IsStartInputTriggerEnabled;
            config.IsStopInputTriggerEnabled = IsStopInputTriggerEnabled;

            return config;
        }
    }
}
