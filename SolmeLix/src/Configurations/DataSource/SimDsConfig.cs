using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    /// <summary>
    /// Input configuration of the simulated source.
    /// </summary>
    public class SimDsConfig : DataSourceConfig
    {
        /// <summary>
        /// Sensors made when the scan finds none added by the caller.
        /// </summary>
        public int NumberOfSensors;

        /// <summary>
        /// Set when the run ends with the SHPF playback rather than with the pipeline's run time.
        /// </summary>
        public bool SHPFTimeOut;

        /// <summary>
        /// Length of the simulated run in seconds; 0 runs until stopped.
        /// </summary>
        public double SimulationTime;

        public SimDsConfig() : base(ConfigType.Simulated) { }
    }
}
