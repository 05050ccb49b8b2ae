/*
 * Holds one internal string constant for use with simulated components.
 */
namespace SolmeLix.Components
{
    internal static class SimCmd
    {
        public const string Sine = "Sine";
    }
}
