/*
 * Internal pairing of a simulated component's configuration with its properties, both settable.
 */
using SolmeLix.Components;
using SolmeLix.Configurations.Component;

namespace SolmeLix.Contracts
{
    internal interface ITrignoSimulatedComponent
    {
        SimCompConfig Configuration { get; set; }
        SimulatedProperties Properties { get; set; }
    }
}
