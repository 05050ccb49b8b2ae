/*
 * RISING_EDGE is pinned at 2, so no member is 1; FALLING_EDGE is 3.
 */
using SolmeLix.Channels;

namespace SolmeLix.Utils
{
    public enum MarkerType
    {
        WINDOW,
        RISING_EDGE = 2,
        FALLING_EDGE,
        NONE
    }
}
