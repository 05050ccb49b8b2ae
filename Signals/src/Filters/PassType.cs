namespace Signals.Filters;

/// <summary>
/// The band a filter lets through.
/// </summary>
public enum PassType
{
    LowPass,
    HighPass,
    BandPass,
    BandStop
}
