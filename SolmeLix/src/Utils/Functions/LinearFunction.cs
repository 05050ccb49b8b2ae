using System;

namespace SolmeLix.Utils.Functions
{
    /// <summary>
    ///     A mathematical function n the form y = mx + b, where "m" is the slope and "b" is the y-intercept
    /// </summary>
    public class LinearFunction : IFunction
    {
        private readonly double mIntercept;
        private readonly double mSlope;

        /// <summary>
        ///     Creates a LinearFunction using two init Point2d
        /// </summary>
        /// <param name="p1">The first point the line will pass through</param>
        /// <param name="p2">The second point the line will pass through</param>
        public LinearFunction(Tuple<double, double> p1,
            Tuple<double, double> p2)
        {
            // Two points with the same x divide by zero, giving an infinite or NaN slope.
            mSlope = GetSlope(p1, p2);
            // e.g. points (0, 1) and (2, 5) give slope 2 and intercept 1.
            mIntercept = GetIntercept(mSlope, p1);
        }

        /// <summary>
        ///     Creates a LinearFunction, y=x
        /// </summary>
        public LinearFunction()
            : this(new Tuple<double, double>(0.0, 0.0),
                new Tuple<double, double>(1.0, 1.0))
        {
        }

        public double CalculateY(double x)
        {
            return mSlope * x + mIntercept;
        }

        private double GetSlope(Tuple<double, double> p1, Tuple<double, double> p2)
        {
            return (p1.Item2 - p2.Item2) / (p1.Item1 - p2.Item1);
        }

        private double GetIntercept(double slope, Tuple<double, double> p)
        {
            return p.Item2 - slope * p.Item1;
        }

        public override string ToString()
        {
            return $"y = {mSlope}x + {mIntercept})";
        }
    }
}
