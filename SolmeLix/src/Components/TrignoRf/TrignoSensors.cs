/*
 * Newer Trigno RF sensor types, each passing a friendly name and type number to its base and
 * selecting a default sample mode at construction. Some fix the default as a literal mode string
 * passed unchanged to SelectSampleMode; the others take the first mode the configuration lists.
 */
using System;
using System.Linq;
using SolmeLix.Utils;
using SolmeLix.Channels;
using SolmeLix.Frames;
using SolmeLix.Configurations.Component;

#nullable enable

namespace SolmeLix.Components.TrignoRf
{
    internal class SensorTrignoDEMG : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        /// <summary>
        /// Type 17 with a name supplied by the caller.
        /// </summary>
        internal SensorTrignoDEMG(Guid id, string friendlyName) : base(id, friendlyName, 17)
        {
            State = SelectionState.Available;
            DefaultMode = "EMG raw x4 (519Hz), +/-22mv, 20-450Hz";
            SelectSampleMode(DefaultMode);
        }
    }

    internal class SensorTrignoGalileo : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        /// <summary>
        /// Shares type 17 with SensorTrignoDEMG but has a fixed name and a different default mode.
        /// </summary>
        internal SensorTrignoGalileo(Guid id) : base(id, "Galileo Sensor", 17)
        {
            State = SelectionState.Available;
            DefaultMode = "EMG raw x4 (2222Hz), +/-5.5mV, 20-450Hz";
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Derives from SensorTrignoRfGen2 rather than SensorTrignoRf, with a pipe-separated default
    /// mode.
    /// </summary>
    internal class SensorTrignoMaize : SensorTrignoRfGen2
    {
        public override string DefaultMode { get; }
        internal SensorTrignoMaize(Guid id) : base(id, "Maize Sensor", 29)
        {
            State = SelectionState.Available;
            DefaultMode = "16ch|1000Hz|17bit|DEC|RLDMID|20-450|SINC|G=6|";
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoQuattro : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoQuattro(Guid id) : base(id, "Quattro Sensor", 16)
        {
            State = SelectionState.Available;
            DefaultMode = "EMG raw x4 (2222Hz), +/-5.5mV, 20-450Hz";
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoTemperature : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoTemperature(Guid id) : base(id, "Trigno Avanti Temperature Sensor", 15)
        {
            State = SelectionState.Available;
            // First throws InvalidOperationException if no sample modes are listed.
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorType30 : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorType30(Guid id) : base(id, "Type30 Sensor", 30)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }
}
