/*
 * Sets up a Butterworth IIR filter (low pass, high pass, band pass or band stop) that is applied
 * through a moving window to each input channel. Each constructor accepts only the pass types that
 * fit its number of cutoff frequencies, and stores the order, cutoffs and type. On its first call,
 * ConfigureTransform derives coefficients from each input's sample rate through FindCoefficients.
 * It then creates one window and one filter per input index in the inherited WindowSettings and
 * MovingWindows, and pairs each input with one new output channel. No ProcessData is defined here,
 * so sample processing comes from the inherited windowed behaviour.
 */
using System;
using Signals;
using Signals.Filters;
using Signals.Utilities;
using MathNet.Filtering.Butterworth;
using System.Collections.Generic;
using SolmeLix.Exceptions;
using System.Linq;
using SolmeLix.Channels.Transform;
using SolmeLix.Channels;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class ButterworthFilter : Windowed
    {
        /// <summary>
        /// Set by a constructor and read by FindCoefficients to choose which coefficient design to
        /// use.
        /// </summary>
        private readonly PassType Ftype;
        /// <summary>
        /// Stored as a byte, so the int order given to a constructor is narrowed by a cast.
        /// </summary>
        private readonly byte Order;
        /// <summary>
        /// Fc1 holds the single cutoff, or the lower edge for band types; Fc2 holds the upper edge
        /// and stays 0 for LowPass and HighPass.
        /// </summary>
        private readonly double Fc1;
        private readonly double Fc2;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="order"></param>
        /// <param name="cutoffFreq"></param>
        /// <param name="passType"></param>
        /// <exception cref="TransformChainException"></exception>
        public ButterworthFilter(int order, double cutoffFreq, PassType passType = PassType.LowPass)
        {
            // Band types need two edges, so this one-cutoff constructor accepts only LowPass and
            // HighPass and throws before any field is set.
            if (passType == PassType.BandPass || passType == PassType.BandStop)
            {
                throw new TransformChainException($"Error, must specify lower and upper cut off frequency for {passType}.");
            }

            // The name becomes part of each output channel name, e.g. input "Ch1" gives
            // "Ch1_Windowed_Butterworth_LowPass".
            Name = $"Windowed_Butterworth_{passType}";
            Order = (byte)order;
            Fc1 = cutoffFreq;
            Fc2 = 0;
            Ftype = passType;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="order"></param>
        /// <param name="cutoffFreqLower"></param>
        /// <param name="cutOffFreqUpper"></param>
        /// <param name="passType"></param>
        /// <exception cref="TransformChainException"></exception>
        public ButterworthFilter(int order, double cutoffFreqLower, double cutOffFreqUpper, PassType passType = PassType.BandPass)
        {
            // The mirror check: two cutoffs are accepted only for BandPass and BandStop.
            if (passType == PassType.LowPass || passType == PassType.HighPass)
            {
                throw new TransformChainException($"Error, cannot set two cut off frequencies for {passType}.");
            }

            Name = $"Windowed_Butterworth_{passType}";
            Fc1 = cutoffFreqLower;
            Fc2 = cutOffFreqUpper;
            Order = (byte)order;
            Ftype = passType;
        }

        /// <summary>
        /// Each cutoff is divided by the Nyquist frequency before the design is made, e.g. 50 Hz at
        /// 1000 Hz sampling gives 50 / 500 = 0.1. The result is the pair of coefficient arrays for
        /// one sample rate.
        /// </summary>
        private (double[] iir1, double[] iir2) FindCoefficients(double sampleRate)
        {
            (double[] iir1, double[] iir2) = (null, null);
            switch (Ftype)
            {
                case PassType.LowPass:
                    (iir1, iir2) = IirCoefficients.LowPass(Order, Fc1 / (sampleRate / 2));
                    break;
                case PassType.HighPass:
                    (iir1, iir2) = IirCoefficients.HighPass(Order, Fc1 / (sampleRate / 2));
                    break;
                case PassType.BandPass:
                    (iir1, iir2) = IirCoefficients.BandPass(Order, Fc1 / (sampleRate / 2), Fc2 / (sampleRate / 2));
                    break;
                case PassType.BandStop:
                    (iir1, iir2) = IirCoefficients.BandStop(Order, Fc1 / (sampleRate / 2), Fc2 / (sampleRate / 2));
                    break;
            }
            return (iir1, iir2);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="inputs"></param>
        /// <param name="outputIDs"></param>
        public override void ConfigureTransform(List<Channel> inputs, List<Guid> outputIDs)
        {
            // Placeholder arrays that each input overwrites, so inputs with different sample rates
            // get their own coefficients.
            var (iirCoefsA, iirCoefsB) = (new double[] { }, new double[] { });
            int numinputs = inputs.Count;
            // Everything below runs only once; later calls leave the configured windows and
            // channels as they are.
            if (!Initialized)
            {
                for (int i = 0; i < inputs.Count; i++)
                {
                    (iirCoefsA, iirCoefsB) = FindCoefficients(inputs[i].SampleRate);
                    // Window size is the coefficient count, so the filter sees that many samples
                    // at a time.
                    // Set by key, so configuring again after a reset replaces the windows.
                    WindowSettings[i] = new WindowSettings(sampleSize: iirCoefsA.Length);
                    MovingWindows[i] = new MovingButterworth(WindowSettings[i], (iirCoefsA, iirCoefsB), name: "Butterworth");

                    AddIChan(inputs[i]);
                    // The output keeps the input's frame interval, unit and sample rate, but uses
                    // Variable timing.
                    var oChan = new ChannelTransform(inputs[i].FrameInterval,
                                                        -1,
                                                        inputs[i].Unit,
                                                        Utils.ChannelTiming.Variable,
                                                        inputs[i].SampleRate)
                    {
                        Name = inputs[i].Name + "_" + Name,
                        InternalName = inputs[i].InternalName + "_" + Name
                    };
                    AddOChan(oChan);

                    // Map outputchannel to inputchannels
                    ChannelParentMap.Add(oChan.Id, new Guid[] { inputs[i].Id });
                }

                // Initialized is set here, so a repeated call does not add the windows again.
                Initialized = true;
                // There is one output per input, so both counts equal the input count.
                SetInputChannelCounts(numinputs);
                SetOutputChannelCounts(numinputs);
            }
        }
    }
}
