using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    /// <summary>
    /// Input configuration of a Trigno RF source: its triggers and radio settings.
    /// </summary>
    public class TrignoDsConfig : DataSourceConfig
    {
        public TrignoTrigger Trigger { get; } = new TrignoTrigger();
        public int DaqSet;
        public float LEDBrightness = 1.0f;
        public bool ReducedBaseTransmitPower;
        public bool ReducedSensorTransmitPower;

        public TrignoDsConfig() : base(ConfigType.TrignoRf) { }

        public void ArmTrigger(bool start, bool stop)
        {
            Trigger.SetStart(start);
            Trigger.SetStop(stop);
        }

        /// <summary>
        /// Base station and Lite triggers: start and stop inputs and the trigger output.
        /// </summary>
        public void SetLegacyTrigger(bool start, bool stop, bool output)
        {
            ArmTrigger(start, stop);
            Trigger.SetOutput(output);
        }

        /// <summary>
        /// Centro triggers: the input trigger, the start and stop outputs, the event buttons and
        /// the beacon sync output. Arming is set separately on Trigger.
        /// </summary>
        public void SetCentroTrigger(InputTrigger input, OutputTrigger startOutput, OutputTrigger stopOutput, bool eventButton1, bool eventButton2, BeaconSync beaconSync)
        {
            Trigger.SetInputTrigger(input);
            Trigger.SetOutputTrigger(startOutput, stopOutput);
            Trigger.SetEventMarkers(eventButton1, eventButton2);
            Trigger.SetBeacons(beaconSync);
        }
    }
}
