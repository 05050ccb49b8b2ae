using System;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Second-order low- or high-pass section, fed one sample at a time. resonance is 1/Q:
    /// sqrt(2) gives a Butterworth response, smaller values peak at the cut-off.
    /// </summary>
    public class FilterButterworth
    {
        public enum PassType
        {
            Lowpass,
            Highpass
        }

        private readonly double mA1, mA2, mA3, mB1, mB2;
        private double mInput1, mInput2, mOutput1, mOutput2;

        /// <summary>
        /// The last filtered value.
        /// </summary>
        public double Value { get; private set; }

        /// <summary>
        /// Bilinear transform of 1/(s^2 + r s + 1) (or s^2/(...) for high-pass), pre-warped so
        /// the cut-off frequency (Hz) lands where asked.
        /// </summary>
        public FilterButterworth(double frequency, double sampleRate, PassType passType, double resonance)
        {
            double c = Math.Tan(Math.PI * frequency / sampleRate);
            if (passType == PassType.Lowpass)
            {
                c = 1.0 / c;
                mA1 = 1.0 / (1.0 + resonance * c + c * c);
                mA2 = 2.0 * mA1;
                mB1 = 2.0 * (1.0 - c * c) * mA1;
            }
            else
            {
                mA1 = 1.0 / (1.0 + resonance * c + c * c);
                mA2 = -2.0 * mA1;
                mB1 = 2.0 * (c * c - 1.0) * mA1;
            }
            mA3 = mA1;
            mB2 = (1.0 - resonance * c + c * c) * mA1;
        }

        public void Update(double newInput)
        {
            double output = mA1 * newInput + mA2 * mInput1 + mA3 * mInput2 - mB1 * mOutput1 - mB2 * mOutput2;
            mInput2 = mInput1;
            mInput1 = newInput;
            mOutput2 = mOutput1;
            mOutput1 = output;
            Value = output;
        }
    }
}
