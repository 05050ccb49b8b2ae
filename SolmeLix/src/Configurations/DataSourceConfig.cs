/*
 * Abstract base for data source configurations; subclasses pass their ConfigType to the protected
 * constructor, which stores it in the public Type field.
 */
using SolmeLix.Utils;

namespace SolmeLix.Configurations 
{
    public abstract class DataSourceConfig
    {
        public ConfigType Type;
        protected DataSourceConfig(ConfigType t) { Type=t; }
    }    
}

namespace SolmeLix.Configurations { internal class NamespaceDoc { } }
