/*
 * Exposes a Trigno RF component's configuration, its properties and whether it is selected, all
 * settable.
 */
using SolmeLix.Channels;
using SolmeLix.Components;

namespace SolmeLix.Contracts
{
    public interface ITrignoRfComponent
    {
        Configurations.Component.TrignoRfCompConfig Configuration { get; set; }

        TrignoProperties Properties { get; set; }

        bool IsSelected { get; set; }
    }
}
