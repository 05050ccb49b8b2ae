namespace Signals.Utilities;

/// <summary>
/// How a cycle is resampled to another length.
/// </summary>
public enum ResampleType
{
    Linear
}
