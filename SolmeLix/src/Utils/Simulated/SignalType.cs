/*
 * Waveform of a simulated channel; SHPF plays frames loaded from a file, the others come from the
 * channel's signal generator.
 */
using SolmeLix.Channels;

namespace SolmeLix.Utils.Simulated
{
    public enum SignalType
    {
        Sine,
        Square,
        Triangle,
        Sawtooth,
        Pulse,
        WhiteNoise,
        GaussNoise,
        DigitalNoise,
        Constant,
        SHPF,
        UserDefined
    }
}
