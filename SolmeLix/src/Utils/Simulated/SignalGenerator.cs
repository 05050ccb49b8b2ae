using System;
using System.Collections.Generic;

namespace SolmeLix.Utils.Simulated
{
    /// <summary>
    /// Produces the samples of one simulated channel. The sample count runs on between calls, so
    /// frame after frame continue one signal. Phase is in radians; Invert and Offset apply to
    /// every kind.
    /// </summary>
    public class SignalGenerator
    {
        private readonly Random mRandom = new Random();
        private List<object> mConstants = new List<object>();
        private long mIndex;

        public SignalType SignalType { get; set; }
        public double Frequency { get; set; }
        public double Phase { get; set; }
        public double Amplitude { get; set; } = 1;
        public double Offset { get; set; }
        public bool Invert { get; set; }

        /// <summary>
        /// The value of a Constant signal (first entry), or the samples a UserDefined signal
        /// repeats. Null is kept as an empty list.
        /// </summary>
        public List<object> Constants
        {
            get { return mConstants; }
            set { mConstants = value ?? new List<object>(); }
        }

        /// <summary>
        /// Starts the signal again from sample 0.
        /// </summary>
        public void Reset()
        {
            mIndex = 0;
        }

        /// <summary>
        /// The next count samples at sampleRate (Hz).
        /// </summary>
        public List<double> Generate(int count, double sampleRate)
        {
            var samples = new List<double>(Math.Max(count, 0));
            for (var i = 0; i < count; i++, mIndex++)
            {
                var value = Next(mIndex, sampleRate);
                samples.Add((Invert ? -value : value) + Offset);
            }
            return samples;
        }

        private double Next(long n, double sampleRate)
        {
            // Cycles completed at sample n; its fraction is the position within the period.
            var cycles = Frequency * n / sampleRate + Phase / (2 * Math.PI);
            var position = cycles - Math.Floor(cycles);
            switch (SignalType)
            {
                case SignalType.Sine:
                    return Amplitude * Math.Sin(2 * Math.PI * cycles);
                case SignalType.Square:
                    return position < 0.5 ? Amplitude : -Amplitude;
                case SignalType.Triangle:
                    return Amplitude * (position < 0.5 ? 4 * position - 1 : 3 - 4 * position);
                case SignalType.Sawtooth:
                    return Amplitude * (2 * position - 1);
                case SignalType.Pulse:
                    // One sample of Amplitude where each period begins, 0 elsewhere.
                    var previous = Frequency * (n - 1) / sampleRate + Phase / (2 * Math.PI);
                    return n == 0 || Math.Floor(cycles) != Math.Floor(previous) ? Amplitude : 0;
                case SignalType.WhiteNoise:
                    return Amplitude * (2 * mRandom.NextDouble() - 1);
                case SignalType.GaussNoise:
                    // Amplitude is the standard deviation; p stays inside (0, 1).
                    return StatisticFunction.NORMINV(mRandom.Next(1, int.MaxValue) / (double)int.MaxValue, 0, Amplitude);
                case SignalType.DigitalNoise:
                    return mRandom.Next(2) * Amplitude;
                case SignalType.Constant:
                    return mConstants.Count > 0 ? Convert.ToDouble(mConstants[0]) : 0;
                case SignalType.UserDefined:
                    return mConstants.Count > 0 ? Convert.ToDouble(mConstants[(int)(n % mConstants.Count)]) : 0;
                default:
                    // SHPF channels play their file frames; the source does not ask for these.
                    throw new NotSupportedException($"{SignalType} samples are not generated");
            }
        }
    }
}
