/*
 * Pairs a Trigno Link component's configuration with its properties, both settable.
 */
using SolmeLix.Components;
using SolmeLix.Utils.TrignoLink;

namespace SolmeLix.Contracts
{
    public interface ITrignoLinkComponent
    {
        TrignoLinkCompConfig Configuration { get; set; }

        TrignoLinkProperties Properties { get; set; }
    }
}
