// Stand-in for the MathNet.Filtering package, which no registry serves: only the Butterworth IIR
// coefficient design the project calls (IirCoefficients.LowPass/HighPass/BandPass/BandStop),
// computed for real the way scipy.signal.butter does it: analog prototype poles, frequency
// pre-warping, analog band transform, bilinear transform.
using System.Numerics;

namespace MathNet.Filtering.Butterworth
{
    /// <summary>
    /// Digital Butterworth coefficients. Cut-offs are normalised to the Nyquist rate (0..1, 1 =
    /// half the sample rate). Each method returns (a, b): a is the denominator (a[0] = 1) and b
    /// the numerator, so y[n] = b[0]x[n] + b[1]x[n-1] + ... - a[1]y[n-1] - a[2]y[n-2] - ...
    /// </summary>
    public static class IirCoefficients
    {
        public static (double[] a, double[] b) LowPass(int order, double wc)
        {
            var w = Warp(wc);
            var p = Prototype(order).Select(x => x * w).ToList();
            return Digital(new List<Complex>(), p, Math.Pow(w, order));
        }

        public static (double[] a, double[] b) HighPass(int order, double wc)
        {
            var w = Warp(wc);
            var proto = Prototype(order);
            var p = proto.Select(x => w / x).ToList();
            var z = Enumerable.Repeat(Complex.Zero, order).ToList();
            return Digital(z, p, (1 / Product(proto.Select(x => -x))).Real);
        }

        public static (double[] a, double[] b) BandPass(int order, double wc1, double wc2)
        {
            var (wo, bw) = Band(wc1, wc2);
            var p = new List<Complex>();
            foreach (var x in Prototype(order).Select(x => x * bw / 2))
            {
                p.Add(x + Complex.Sqrt(x * x - wo * wo));
                p.Add(x - Complex.Sqrt(x * x - wo * wo));
            }
            var z = Enumerable.Repeat(Complex.Zero, order).ToList();
            return Digital(z, p, Math.Pow(bw, order));
        }

        public static (double[] a, double[] b) BandStop(int order, double wc1, double wc2)
        {
            var (wo, bw) = Band(wc1, wc2);
            var proto = Prototype(order);
            var p = new List<Complex>();
            foreach (var x in proto.Select(x => bw / 2 / x))
            {
                p.Add(x + Complex.Sqrt(x * x - wo * wo));
                p.Add(x - Complex.Sqrt(x * x - wo * wo));
            }
            var z = Enumerable.Repeat(new Complex(0, wo), order).Concat(Enumerable.Repeat(new Complex(0, -wo), order)).ToList();
            return Digital(z, p, (1 / Product(proto.Select(x => -x))).Real);
        }

        /// <summary>
        /// Poles of the analog low-pass prototype (cut-off 1 rad/s): -exp(i*pi*m/(2N)) for
        /// m = -N+1, -N+3, ..., N-1.
        /// </summary>
        private static List<Complex> Prototype(int order) =>
            Enumerable.Range(0, order)
                .Select(i => -Complex.Exp(new Complex(0, Math.PI * (2 * i - order + 1) / (2.0 * order))))
                .ToList();

        /// <summary>
        /// Pre-warps a Nyquist-normalised cut-off to the analog frequency the bilinear transform
        /// (sample rate 2) maps back onto it.
        /// </summary>
        private static double Warp(double wc) => 4 * Math.Tan(Math.PI * wc / 2);

        private static (double wo, double bw) Band(double wc1, double wc2)
        {
            double w1 = Warp(wc1), w2 = Warp(wc2);
            return (Math.Sqrt(w1 * w2), w2 - w1);
        }

        /// <summary>
        /// Bilinear transform (sample rate 2) of the analog zeros, poles and gain, then expands
        /// both into polynomial coefficients.
        /// </summary>
        private static (double[] a, double[] b) Digital(List<Complex> z, List<Complex> p, double k)
        {
            var fs2 = 4.0;
            var gain = k * (Product(z.Select(x => fs2 - x)) / Product(p.Select(x => fs2 - x))).Real;
            var zd = z.Select(x => (fs2 + x) / (fs2 - x)).Concat(Enumerable.Repeat(new Complex(-1, 0), p.Count - z.Count));
            var pd = p.Select(x => (fs2 + x) / (fs2 - x));
            return (Poly(pd), Poly(zd).Select(c => c * gain).ToArray());
        }

        /// <summary>
        /// Coefficients, highest power first, of the polynomial with the given roots.
        /// </summary>
        private static double[] Poly(IEnumerable<Complex> roots)
        {
            var c = new List<Complex> { Complex.One };
            foreach (var r in roots)
            {
                c.Add(Complex.Zero);
                for (int i = c.Count - 1; i > 0; i--)
                {
                    c[i] -= r * c[i - 1];
                }
            }
            return c.Select(x => x.Real).ToArray();
        }

        private static Complex Product(IEnumerable<Complex> values) =>
            values.Aggregate(Complex.One, (acc, x) => acc * x);
    }
}
