using System.Diagnostics.CodeAnalysis;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Triggers
{
    /// <summary>
    /// Class for storing settings configuration for Trigger use
    /// </summary>
    [SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "<Pending>")]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Preserving the existing public API while adding compliant names.")]
    public class CentroTriggerConfiguration
    {
        /// <summary>
        /// Is event Button 1 enabled
        /// </summary>
        public bool IsEventButton1Enabled { get; set; }

        /// <summary>
        /// Is event Button 2 enabled
        /// </summary>
        public bool IsEventButton2Enabled { get; set; }

        /// <summary>
        /// Is the starting input trigger enabled
        /// </summary>
        public bool IsStartInputTriggerEnabled { get; set;  }

        /// <summary>
        /// Is the stopping input trigger enabled
        /// </summary>
        public bool IsStopInputTriggerEnabled { get; set; }

        /// <summary>
        /// Is the sensor driven ouput enabled
        /// </summary>
        public bool IsOutputTriggerEnabled { get; set; }

        /// <summary>
        /// InputTrigger configured by the selected app
        /// </summary>
        public InputTrigger InputTrigger { get; set; } = new InputTrigger();

        /// <summary>
        /// Configured OutputTrigger for trial start
        /// </summary>
        public OutputTrigger StartOutputTrigger { get; set; } = new OutputTrigger();

        /// <summary>
        /// Configured OutputTrigger for trial stop
        /// </summary>
        public OutputTrigger StopOutputTrigger { get; set; } = new OutputTrigger();
        
        /// <summary>
        /// Configured BeaconSync rate
        /// </summary>
        public BeaconSync BeaconSync { get; set; } = new BeaconSync();
    }
}
