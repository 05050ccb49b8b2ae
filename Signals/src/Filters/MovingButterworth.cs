using Signals.Utilities;

namespace Signals.Filters;

/// <summary>
/// Streaming IIR filter (direct form I). The window holds the last SampleSize inputs and outputs,
/// so the filter carries on across calls without a break.
/// </summary>
public class MovingButterworth : MovingWindow
{
    private readonly double[] mA;
    private readonly double[] mB;
    private readonly double[] mInputs;
    private readonly double[] mOutputs;

    public string Name { get; }

    /// <param name="coefficients">a: denominator (a[0] normally 1), b: numerator, as
    /// MathNet.Filtering.Butterworth.IirCoefficients returns them.</param>
    public MovingButterworth(WindowSettings settings, (double[] a, double[] b) coefficients, string name)
        : base(settings)
    {
        (mA, mB) = coefficients;
        Name = name;
        mInputs = new double[settings.SampleSize];
        mOutputs = new double[settings.SampleSize];
    }

    public override double Next(double sample)
    {
        Array.Copy(mInputs, 0, mInputs, 1, mInputs.Length - 1);
        mInputs[0] = sample;
        double y = 0;
        for (int i = 0; i < mB.Length; i++)
        {
            y += mB[i] * mInputs[i];
        }
        for (int i = 1; i < mA.Length; i++)
        {
            y -= mA[i] * mOutputs[i - 1];
        }
        y /= mA[0];
        Array.Copy(mOutputs, 0, mOutputs, 1, mOutputs.Length - 1);
        mOutputs[0] = y;
        return y;
    }

    public override void Clear()
    {
        Array.Clear(mInputs);
        Array.Clear(mOutputs);
    }
}
