namespace Signals.Utilities;

/// <summary>
/// A streaming calculation over a moving window: each new sample gives one output, and the
/// window's state carries over from one call to the next until Clear.
/// </summary>
public abstract class MovingWindow
{
    protected WindowSettings Settings { get; }

    protected MovingWindow(WindowSettings settings)
    {
        Settings = settings;
    }

    /// <summary>
    /// Takes the next sample in and returns the window's value after it.
    /// </summary>
    public abstract double Next(double sample);

    /// <summary>
    /// Forgets every sample seen so far.
    /// </summary>
    public abstract void Clear();
}
