using System.Collections.Generic;
using SolmeLix.Channels.Simulated;
using SolmeLix.Utils;

namespace SolmeLix.Configurations.Component
{
    /// <summary>
    /// Configuration of a simulated sensor: the channels it is rebuilt from after
    /// UnloadConfiguration has cleared them.
    /// </summary>
    public class SimCompConfig : ComponentConfig
    {
        public List<ChannelSim> Channels = new List<ChannelSim>();

        public SimCompConfig() : base(ConfigType.Simulated) { }
    }
}
