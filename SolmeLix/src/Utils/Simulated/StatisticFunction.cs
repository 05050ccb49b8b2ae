using System;

namespace SolmeLix.Utils.Simulated
{
    /// <seealso cref="NORMINV(double, double, double)">NORMINV documentation</seealso>
    public class StatisticFunction
    {
        /// <summary>
        ///     Computes mean of double array
        /// </summary>
        /// <param name="values">values</param>
        /// <returns>mean</returns>
        public static double Mean(double[] values)
        {
            var mean = 0.0;

            foreach (double value in values) mean += value;

            // An empty array gives 0/0, so the mean is NaN.
            return mean / values.Length;
        }

        /// <summary>
        ///     Computes standard deviation of double array
        /// </summary>
        /// <param name="values"></param>
        /// <returns>the standard deviation</returns>
        public static double StandardDeviation(double[] values)
        {
            return Math.Sqrt(Variance(values));
        }

        /// <summary>
        ///     Computes variance of double array
        /// </summary>
        /// <param name="values"> the values </param>
        /// <returns>the variance</returns>
        public static double Variance(double[] values)
        {
            var mean = Mean(values);
            var variance = 0.0;

            foreach (double value in values) variance += Math.Pow(value - mean, 2.0);

            // Divides by n, not n - 1, so this is the population variance; e.g. {1, 3} gives mean
            // 2 and variance 1.
            return variance / values.Length;
        }

        /// <summary>
        ///     Calculates the inverse of the normal distribution at `p`
        /// </summary>
        /// <param name="p"> probability </param>
        /// <returns>SinV(p)</returns>
        public static double NORMSINV(double p)
        {
            // Coefficients for rational approximation in central area of distribution.
            double[] a = {-3.969683028665376e+01, 2.209460984245205e+02, -2.759285104469687e+02,
                1.383577518672690e+02, -3.066479806614716e+01, 2.506628277459239e+00};
            double[] b = {-5.447609879822406e+01, 1.615858368580409e+02, -1.556989798598866e+02,
                6.680131188771972e+01, -1.328068155288572e+01};

            // Coefficients for rational approximation in tails of distribution.
            double[] c = {-7.784894002430293e-03, -3.223964580411365e-01, -2.400758277161838e+00,
                -2.549732539343734e+00, 4.374664141464968e+00, 2.938163982698783e+00};
            double[] d = {7.784695709041462e-03, 3.224671290700398e-01, 2.445134137142996e+00,
                3.754408661907416e+00};

            // Boundaries for the tail and central areas of the distribution.
            var pLow = 0.02425;
            // Probabilities within [0.02425, 0.97575] use the central formula; those outside it
            // use the tail formulas.
            var pHigh = 1.0 - pLow;


            double q; // needed in all branches hence will be visible afterwards

            // Central regime
            if (p >= pLow && p <= pHigh)
            {
                // Centring on 0.5 makes the result symmetric around it; p = 0.5 gives q = 0 and
                // returns exactly 0.
                q = p - 0.5;
                var r = q * q;
                return (((((a[0] * r + a[1]) * r + a[2]) * r + a[3]) * r + a[4]) * r + a[5]) * q /
                    (((((b[0] * r + b[1]) * r + b[2]) * r + b[3]) * r + b[4]) * r + 1.0);
            }

            // Lower tail
            if (p < pLow)
            {
                // The tails use q = sqrt(-2 ln p), which grows as p nears zero; p below 0 makes
                // the logarithm NaN.
                q = Math.Sqrt(-2.0 * Math.Log(p));
                return (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) /
                    ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1.0);
            }


            // Upper tail
            q = Math.Sqrt(-2.0 * Math.Log(1.0 - p));
            // The upper tail reuses the lower-tail formula on 1 - p and negates it, using the
            // symmetry of the normal distribution; p above 1 gives NaN.
            return -(((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) /
                ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1.0);
        }

        /// <summary>
        ///     Calculates the inverse of the normal distribution
        ///     <para> Finds the value x such that, the probability of a random value being less than x is that of probability</para>
        /// </summary>
        /// <param name="probability">Probability</param>
        /// <param name="mean">mean</param>
        /// <param name="standard_deviation">standard_deviation</param>
        /// <returns></returns>
        public static double NORMINV(double probability, double mean, double standard_deviation)
        {
            // Scales the standard normal quantile; e.g. p = 0.5, mean 10 and standard deviation 2
            // give 10.
            return NORMSINV(probability) * standard_deviation + mean;
        }

        /// <summary>
        ///     Calculates the inverse of the normal distribution
        ///     <para> Finds the value x such that, the probability of a random value being less than x is that of probability</para>
        /// </summary>
        /// <param name="probability">Probability</param>
        /// <param name="values">values</param>
        /// <returns></returns>
        public static double NORMINV(double probability, double[] values)
        {
            // Uses the population mean and deviation of values, so an empty array yields NaN.
            return NORMINV(probability, Mean(values), StandardDeviation(values));
        }
    }
}
