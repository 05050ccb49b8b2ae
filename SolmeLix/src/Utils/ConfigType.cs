/*
 * Configuration family per source kind, with UNDEFINED last at value 4.
 */
using SolmeLix.Components;

namespace SolmeLix.Utils
{
    public enum ConfigType
    {
        Simulated,
        TrignoBle,
        TrignoRf,
        TrignoLink,
        UNDEFINED
    }
}
