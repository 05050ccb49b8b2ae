using System.Numerics;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using Signals.Utilities;

namespace Signals.Features;

/// <summary>
/// Measures over recorded cycles (for example gait cycles), each cycle a list of samples.
/// </summary>
public static class CyclicDomain
{
    public enum CalculationType
    {
        RootMeanSquare,
        CoActivationRatio,
        Hurst,
        MeanFrequency,
        MeanPower,
        ZeroCrossingCount,
        ZeroCrossingRate
    }

    /// <summary>
    /// One value per cycle. RootMeanSquare and MeanPower are given as a percentage of the largest
    /// cycle's value; MeanFrequency (Hz) and ZeroCrossingRate (crossings per second) need the
    /// sample rate. CoActivationRatio needs two sets of cycles: see CyclicCoActivation.
    /// </summary>
    public static List<double> CycleMetricAnalysis(List<List<double>> cycles, CalculationType type, double sampleRate)
    {
        var values = cycles.Select(c => Metric(c.ToArray(), type, sampleRate)).ToList();
        return type == CalculationType.RootMeanSquare || type == CalculationType.MeanPower ? PercentOfPeak(values) : values;
    }

    /// <summary>
    /// One value per point of the cycles resampled to a common length, taken across the cycles:
    /// RootMeanSquare or MeanPower, as a percentage of the largest point.
    /// </summary>
    public static List<double> CyclePointAnalysis(List<List<double>> cycles, CalculationType type)
    {
        if (type != CalculationType.RootMeanSquare && type != CalculationType.MeanPower)
        {
            throw new NotSupportedException($"{type} cannot be calculated point by point.");
        }
        var standard = CycleStandardization(cycles, ResampleType.Linear);
        var values = Enumerable.Range(0, standard.Count == 0 ? 0 : standard[0].Count)
            .Select(i => Metric(standard.Select(c => c[i]).ToArray(), type, 0))
            .ToList();
        return PercentOfPeak(values);
    }

    /// <summary>
    /// One value per pair of cycles (cycles1[i], cycles2[i]), both resampled to the longer one,
    /// from their common activity min(|a|, |b|): RootMeanSquare gives its RMS, in the input's
    /// unit; CoActivationRatio gives sum(min(|a|, |b|)) / sum(max(|a|, |b|)).
    /// </summary>
    public static List<double> CyclicCoActivation(List<List<double>> cycles1, List<List<double>> cycles2, CalculationType type)
    {
        var result = new List<double>();
        for (int i = 0; i < cycles1.Count; i++)
        {
            var pair = CycleStandardization(new List<List<double>> { cycles1[i], cycles2[i] }, ResampleType.Linear);
            var a = pair[0].Select(Math.Abs).ToArray();
            var b = pair[1].Select(Math.Abs).ToArray();
            var common = a.Zip(b, Math.Min).ToArray();
            switch (type)
            {
                case CalculationType.RootMeanSquare:
                    result.Add(Metrics.RMS(common));
                    break;
                case CalculationType.CoActivationRatio:
                    result.Add(common.Sum() / a.Zip(b, Math.Max).Sum());
                    break;
                default:
                    throw new NotSupportedException($"{type} is no co-activation measure.");
            }
        }
        return result;
    }

    /// <summary>
    /// Resamples every cycle to the length of the longest one.
    /// </summary>
    public static List<List<double>> CycleStandardization(List<List<double>> cycles, ResampleType type)
    {
        return CycleStandardization(cycles, cycles.Count == 0 ? 0 : cycles.Max(c => c.Count), type);
    }

    /// <summary>
    /// Resamples every cycle to resampleTo points spread evenly from its first to its last sample.
    /// </summary>
    public static List<List<double>> CycleStandardization(List<List<double>> cycles, int resampleTo, ResampleType type)
    {
        var result = new List<List<double>>();
        foreach (var c in cycles)
        {
            var resampled = new List<double>(resampleTo);
            for (int j = 0; j < resampleTo; j++)
            {
                // Linear: the value between the two neighbouring samples.
                double position = j * (c.Count - 1) / (double)Math.Max(1, resampleTo - 1);
                int k = (int)position;
                resampled.Add(k + 1 < c.Count ? c[k] + (c[k + 1] - c[k]) * (position - k) : c[k]);
            }
            result.Add(resampled);
        }
        return result;
    }

    /// <summary>
    /// Phase diagram of each cycle: for cycle i, entry 2i holds its values (the x axis) and entry
    /// 2i+1 their rate of change per sample (the y axis, central differences).
    /// </summary>
    public static List<List<double>> CyclicGraph(List<List<double>> cycles)
    {
        var result = new List<List<double>>();
        foreach (var c in cycles)
        {
            var rate = new List<double>(c.Count);
            for (int i = 0; i < c.Count; i++)
            {
                int before = Math.Max(0, i - 1);
                int after = Math.Min(c.Count - 1, i + 1);
                rate.Add(after == before ? 0 : (c[after] - c[before]) / (after - before));
            }
            result.Add(new List<double>(c));
            result.Add(rate);
        }
        return result;
    }

    private static double Metric(double[] x, CalculationType type, double sampleRate)
    {
        switch (type)
        {
            case CalculationType.RootMeanSquare:
                return Metrics.RMS(x);
            case CalculationType.MeanPower:
                // Equal to the mean of the power spectrum (Parseval).
                return x.Average(v => v * v);
            case CalculationType.ZeroCrossingCount:
                return ZeroCrossings(x);
            case CalculationType.ZeroCrossingRate:
                return ZeroCrossings(x) * sampleRate / x.Length;
            case CalculationType.MeanFrequency:
                return MeanFrequency(x, sampleRate);
            case CalculationType.Hurst:
                return Hurst(x);
            default:
                throw new NotSupportedException($"{type} needs two sets of cycles: use CyclicCoActivation.");
        }
    }

    private static List<double> PercentOfPeak(List<double> values)
    {
        var peak = values.Count == 0 ? 0 : values.Max();
        return values.Select(v => 100 * v / peak).ToList();
    }

    private static int ZeroCrossings(double[] x)
    {
        int count = 0;
        for (int i = 1; i < x.Length; i++)
        {
            if (x[i - 1] * x[i] < 0) count++;
        }
        return count;
    }

    /// <summary>
    /// Power-weighted mean of the spectrum's frequencies, leaving out DC.
    /// </summary>
    private static double MeanFrequency(double[] x, double sampleRate)
    {
        var spectrum = x.Select(v => new Complex(v, 0)).ToArray();
        Fourier.Forward(spectrum, FourierOptions.Matlab);
        double weighted = 0, total = 0;
        for (int k = 1; k <= x.Length / 2; k++)
        {
            double power = spectrum[k].Magnitude * spectrum[k].Magnitude;
            weighted += power * k * sampleRate / x.Length;
            total += power;
        }
        return weighted / total;
    }

    /// <summary>
    /// Hurst exponent by rescaled-range analysis: the slope of log(R/S) against log(n) for
    /// blocks of n = 8, 16, 32, ... samples. NaN below 16 samples.
    /// </summary>
    private static double Hurst(double[] x)
    {
        var logN = new List<double>();
        var logRS = new List<double>();
        for (int n = 8; n <= x.Length; n *= 2)
        {
            double sum = 0;
            int blocks = 0;
            for (int start = 0; start + n <= x.Length; start += n)
            {
                var block = x.Skip(start).Take(n).ToArray();
                double mean = block.Average();
                double deviation = 0, max = double.MinValue, min = double.MaxValue, squares = 0;
                foreach (var v in block)
                {
                    deviation += v - mean;
                    max = Math.Max(max, deviation);
                    min = Math.Min(min, deviation);
                    squares += (v - mean) * (v - mean);
                }
                double s = Math.Sqrt(squares / n);
                if (s > 0)
                {
                    sum += (max - min) / s;
                    blocks++;
                }
            }
            if (blocks > 0)
            {
                logN.Add(Math.Log(n));
                logRS.Add(Math.Log(sum / blocks));
            }
        }
        return logN.Count < 2 ? double.NaN : Fit.Line(logN.ToArray(), logRS.ToArray()).Item2;
    }
}
