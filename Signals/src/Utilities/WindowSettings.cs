namespace Signals.Utilities;

/// <summary>
/// Size of a moving window, in samples.
/// </summary>
public class WindowSettings
{
    public int SampleSize { get; }

    /// <exception cref="IncorrectWindowSettingsException">sampleSize is below 1.</exception>
    public WindowSettings(int sampleSize)
    {
        if (sampleSize < 1)
        {
            throw new IncorrectWindowSettingsException($"Window size must be at least one sample, got {sampleSize}.");
        }
        SampleSize = sampleSize;
    }
}
