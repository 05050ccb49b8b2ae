using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    /// <summary>
    /// Input configuration of a Bluetooth LE source.
    /// </summary>
    public class BTDsConfig : DataSourceConfig
    {
        public BTDsConfig() : base(ConfigType.TrignoBle) { }
    }
}
