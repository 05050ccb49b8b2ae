/*
 * Abstract base for component configurations, storing the ConfigType each subclass constructor
 * passes in.
 */
using SolmeLix.Utils;

namespace SolmeLix.Configurations
{
    public abstract class ComponentConfig
    {
        public ConfigType Type;
        protected ComponentConfig(ConfigType t) { Type = t; }        
    }
}
