/*
 * Fits a polynomial of order CurveOrder to each input channel's samples, taken against their time
 * in milliseconds, and writes the fitted coefficients to the output channel with the same index.
 * ProcessData uses input channel j's own sample rate and writes to OutputChannels[j], so it needs
 * at least as many output channels as input channels.
 */
using MathNet.Numerics.LinearRegression;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;

namespace SolmeLix.Transforms
{
    public class TransformCurveFit : Transform
    {
        /// <summary>
        /// Polynomial degree; order 2 gives three output values per channel.
        /// </summary>
        private int CurveOrder;

        public TransformCurveFit(int inputChans, int outputChans, int curveOrder) : base(inputChans, outputChans, null, null, null) 
        {
            CurveOrder = curveOrder;
        }
        
        public override void ProcessData()
        {
            for (int j = 0; j < InputChannels.Count; j++)
            {
                var sampleCoords = new List<double>();
                for (int i = 0; i < InputChannels[j].Samples.Count; i++)
                {
                    // Gives x = i * 1000 / SampleRate, the sample's time in ms. For example, 2000 Hz
                    // gives x = 0, 0.5, 1.
                    sampleCoords.Add(i / (InputChannels[j].SampleRate / 1000.0));
                }
                // Returns CurveOrder+1 coefficients, constant term first. These coefficients, not
                // samples, become the channel's output.
                double[] curveCoeffs = Fit.Polynomial(sampleCoords.ToArray(), InputChannels[j].Samples.ToArray(), CurveOrder, DirectRegressionMethod.QR);
                // Appends coefficients in ascending power, so output index k multiplies x to the
                // power k.
                for (int i = 0; i <= CurveOrder; i++)
                {
                    OutputChannels[j].AddSample(curveCoeffs[i]);
                }
            }
            
        }

        /// <summary>
        /// Accepts any mix of rates, since each channel's x values come from its own SampleRate.
        /// </summary>
        public override bool VerifySampleRates()
        {
            return true;
        }
    }
}
