using Signals.Utilities;

namespace Signals;

/// <summary>
/// Root mean square of the last SampleSize samples, updated one sample at a time.
/// </summary>
public class MovingRMS : MovingWindow
{
    private readonly Queue<double> mSquares = new Queue<double>();
    private double mSum;

    public MovingRMS(WindowSettings settings)
        : base(settings)
    {
    }

    public override double Next(double sample)
    {
        mSquares.Enqueue(sample * sample);
        mSum += sample * sample;
        if (mSquares.Count > Settings.SampleSize)
        {
            mSum -= mSquares.Dequeue();
        }
        // The running sum can drift a hair below zero once large samples have left the window.
        return Math.Sqrt(Math.Max(0, mSum) / mSquares.Count);
    }

    public override void Clear()
    {
        mSquares.Clear();
        mSum = 0;
    }
}
