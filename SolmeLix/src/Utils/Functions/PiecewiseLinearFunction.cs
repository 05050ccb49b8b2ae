/*
 * Builds a function from two or more points by joining x-neighbours with straight lines and
 * extending the first and last segments to infinity. The constructor validates the points, builds
 * one LinearFunction per adjacent pair keyed by its x range, then checks that the ranges cover the
 * whole real line without gaps. CalculateY finds the single range holding x and evaluates that
 * segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Utils.Functions
{
    public class PiecewiseLinearFunction : IFunction
    {
        /// <summary>
        /// Keys are ValueRange instances, which compare by reference, so entries are only found by
        /// scanning them with WithinRange.
        /// </summary>
        private readonly Dictionary<ValueRange, LinearFunction>
            mPiecewiseFunction; //This is the key component that allows us to get a fast lookup

        public PiecewiseLinearFunction(List<Tuple<double, double>> dataPoints)
        {
            try
            {
                VerifyDataPoints(dataPoints, nameof(dataPoints));
                mPiecewiseFunction = GenerateFunction(dataPoints);
                VerifyFunction();
            }
            catch (InvalidOperationException e)
            {
                // Only the InvalidOperationExceptions from VerifyFunction are wrapped;
                // ArgumentExceptions from VerifyDataPoints pass through unchanged.
                throw new ArgumentException("Could not create function. See inner exception for details.", nameof(dataPoints), e);
            }
        }

        public double CalculateY(double x)
        {
            // Ranges are open at the start and closed at the end. Example: points (0,0), (1,2),
            // (3,2) give (-inf,1] with y=2x and (1,+inf) with y=2, so x=1 gives 2 and x=5 gives 2;
            // Single throws if no range or several ranges match.
            return mPiecewiseFunction.Single(kvp => kvp.Key.WithinRange(x, false, true)).Value.CalculateY(x);
        }

        /// <summary>
        /// Sorts the caller's list in place by x, so each pair i, i+1 below forms an adjacent
        /// segment.
        /// </summary>
        private Dictionary<ValueRange, LinearFunction>
            GenerateFunction(List<Tuple<double, double>> dataPoints)
        {
            //Sort the list a accending
            dataPoints.Sort(new DataPointComparer());

            var function = new Dictionary<ValueRange, LinearFunction>();

            for (var i = 0;
                i < dataPoints.Count - 1;
                i++)
            {
                var startDataPoint = dataPoints[i];
                var endDataPoint = dataPoints[i + 1];
                var lFunction = new LinearFunction(startDataPoint, endDataPoint);

                // The first segment starts at -inf and the last ends at +inf; with exactly two
                // points one segment gets both bounds, so any x outside the data is extrapolated
                // along the end lines.
                double rangeStart = i == 0 ? double.NegativeInfinity : startDataPoint.Item1;
                double rangeEnd = i + 1 == dataPoints.Count - 1 ? double.PositiveInfinity : endDataPoint.Item1;

                var range = new ValueRange(rangeStart, rangeEnd);

                function.Add(range, lFunction);
            }

            return function;
        }

        /// <summary>
        /// Rejects fewer than two points and any repeated x; each point is compared only with the
        /// points after it, so the check is quadratic in the point count.
        /// </summary>
        private void VerifyDataPoints(List<Tuple<double, double>> dataPoints, string parameterName)
        {
            if (dataPoints.Count < 2)
                throw new ArgumentException($"Expected at least two data points: found {dataPoints.Count} points", parameterName);

            for (var dataPointIndex = 0;
                dataPointIndex < dataPoints.Count;
                dataPointIndex++)
            {
                var currentDataPoint = dataPoints[dataPointIndex];

                //Throw an exception if this is not unique
                if (dataPoints.SkipWhile((item, index) => index <= dataPointIndex)
                    .Any(point => point.Item1 == currentDataPoint.Item1))
                    throw new ArgumentException("The first item (x value) must be unique for all tuples",
                        parameterName);
            }
        }

        /// <summary>
        /// Sorts ranges by Start and requires the first to begin at -inf, the last to end at +inf
        /// and each End to equal the next Start, which lets CalculateY find exactly one range for
        /// any x.
        /// </summary>
        private void VerifyFunction()
        {
            var ranges = mPiecewiseFunction.Keys.ToList();

            ranges.Sort(new ValueRangeComparer());

            if (ranges.Count == 0) throw new InvalidOperationException($"{nameof(mPiecewiseFunction)} cannot be empty");

            if (ranges.First().Start != double.NegativeInfinity)
                throw new InvalidOperationException(
                    $"{nameof(mPiecewiseFunction)}'s first range must start at NegativeInfinity");

            if (ranges.Last().End != double.PositiveInfinity)
                throw new InvalidOperationException(
                    $"{nameof(mPiecewiseFunction)}'s last range must end at PositiveInfinity");

            for (var rangeIndex = 0;
                rangeIndex < ranges.Count - 1;
                rangeIndex++)
            {
                var currentRange = ranges[rangeIndex];
                var nextRange = ranges[rangeIndex + 1];
                if (currentRange.End != nextRange.Start)
                    throw new InvalidOperationException(
                        $"{nameof(mPiecewiseFunction)}'s ranges are not continuous at index {rangeIndex}: {currentRange} not continuous with {nextRange} ");
            }
        }

        /// <summary>
        /// Bounds are fixed at construction; whether each end is included is chosen per call rather
        /// than stored.
        /// </summary>
        private class ValueRange
        {
            public ValueRange(double start,
                double end)
            {
                Start = start;
                End = end;
            }

            public double Start { get; }

            public double End { get; }

            /// <summary>
            ///     Determines if a value is in the current range
            /// </summary>
            /// <param name="testValue">Value to test if in the range</param>
            /// <param name="containStart">Determines if the start of the range is included in the range or not</param>
            /// <param name="containEnd">Determines if the end of the range is included in the range or not</param>
            /// <returns>boolean of if the test value is in the range</returns>
            public bool WithinRange(double testValue,
                bool containStart = false,
                bool containEnd = false)
            {
                var compareStart = testValue.CompareTo(Start);
                var compareEnd = testValue.CompareTo(End);

                // Example: range (1,3) with the defaults excludes both 1 and 3; containEnd true
                // admits 3 but still not 1.
                if (containStart ? compareStart >= 0 : compareStart > 0)
                {
                    if (containEnd)
                        return compareEnd <= 0;
                    else
                        return compareEnd < 0;
                }

                return false;
            }

            public override string ToString()
            {
                return $"({Start}, {End})";
            }
        }

        #region Utility Classes

        private class DataPointComparer : DoublePropertyComparer<Tuple<double, double>>
        {
            public DataPointComparer()
                : base(t => t.Item1)
            {
            }
        }

        private class ValueRangeComparer : DoublePropertyComparer<ValueRange>
        {
            public ValueRangeComparer()
                : base(v => v.Start)
            {
            }
        }

        /// <summary>
        /// Orders items by one double taken from each, placing nulls first.
        /// </summary>
        private class DoublePropertyComparer<T> : IComparer<T>
        {
            private readonly Func<T, double> mGetPropertyValue;

            public DoublePropertyComparer(Func<T, double> getPropertyValue)
            {
                mGetPropertyValue = getPropertyValue;
            }

            public int Compare(T? x,
                T? y)
            {
                if (x == null && y == null) return 0;

                if (x == null) return -1;

                if (y == null) return 1;

                var xValue = mGetPropertyValue(x);
                var yValue = mGetPropertyValue(y);

                //We can't subtrace infinity...
                if (double.IsInfinity(xValue) || double.IsInfinity(yValue))
                {
                    // Equal infinities tie; otherwise -inf on the left or +inf on the right makes
                    // x smaller, and any other mix makes x larger.
                    if (xValue == yValue) return 0;

                    if (double.IsNegativeInfinity(xValue) || double.IsPositiveInfinity(yValue)) return -1;

                    return 1;
                }

                //We need to do this lil dance to preserve the results of the comparison
                //We want to round up/down to the next highest/lowest integer for positive results/negative results
                var subtractionResult = xValue - yValue;
                // Rounding away from zero keeps small gaps from truncating to 0: a difference of
                // 0.2 gives 1 and -0.5 gives -1.
                return (int)(subtractionResult > 0 ? Math.Ceiling(subtractionResult) : Math.Floor(subtractionResult));
            }
        }

        #endregion Utility Classes
    }
}
