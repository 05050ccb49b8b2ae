using System;

namespace SolmeLix.Transforms
{
    public partial class TransformButterworthLowPassFilter
    {
        private FilterButterworth mFilter;

        /// <summary>
        /// Second-order Butterworth low-pass at cutoff (Hz) for samples dt seconds apart. The
        /// filter state carries over to the next call, so frame after frame gives one continuous
        /// signal.
        /// </summary>
        private double[] Butterworth(double[] samples, double dt, double cutoff)
        {
            mFilter ??= new FilterButterworth(cutoff, 1 / dt, FilterButterworth.PassType.Lowpass, Math.Sqrt(2));
            var filtered = new double[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                mFilter.Update(samples[i]);
                filtered[i] = mFilter.Value;
            }
            return filtered;
        }

        internal override void ClearBufferedData()
        {
            mFilter = null;
        }
    }
}
