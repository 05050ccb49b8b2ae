/*
 * DEFAULT has value 0, so an unset option reads as DEFAULT.
 */
using SolmeLix.Channels;

namespace SolmeLix.Utils
{
    public enum ChannelBindingOptions
    {
        DEFAULT,
        CUSTOM
    }
}
