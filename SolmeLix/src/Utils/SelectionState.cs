/*
 * Simulated components are enabled to Allocated and disabled to Available; Invalid blocks both.
 */
using SolmeLix.Channels;

namespace SolmeLix.Utils
{
    public enum SelectionState
    {
        Available,
        Allocated,
        Invalid
    }
}
