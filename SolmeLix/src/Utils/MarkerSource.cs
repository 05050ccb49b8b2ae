/*
 * Where a marker comes from: two buttons, two channels or a transform.
 */
using SolmeLix.Channels;

namespace SolmeLix.Utils
{
    public enum MarkerSource
    {
        BUTTON_1,
        BUTTON_2,
        CHANNEL_A,
        CHANNEL_B,
        TRANSFORM
    }
}
