using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    /// <summary>
    /// Input configuration of a Trigno Link source.
    /// </summary>
    public class LinkDsConfig : DataSourceConfig
    {
        public LinkDsConfig() : base(ConfigType.TrignoLink) { }
    }
}
