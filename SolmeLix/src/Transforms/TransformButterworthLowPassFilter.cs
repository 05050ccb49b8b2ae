/*
 * Low-pass filters one input channel into one output channel by passing the whole current sample
 * buffer, the sample period and the cutoff to a Butterworth routine. Each result is copied out
 * with the lost-frame flag of the input sample at the same index. VerifySampleRates must run
 * before ProcessData, because it derives the sample period that ProcessData uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    public partial class TransformButterworthLowPassFilter : Transform
    {
        double _Frequency;
        double _CutoffFrequency;
        double _DeltaTimeInSec;

        public TransformButterworthLowPassFilter(int inputChans, int outputChans, double cutoffFrequency) : base(inputChans, outputChans, null, null, null) 
        {
            _CutoffFrequency = cutoffFrequency;
        }

        public override bool VerifySampleRates()
        {
            _Frequency = InputChannels[0].SampleRate;
            // Sample period in seconds, e.g. 2000 Hz gives 0.0005. This is double division, so a
            // zero rate gives infinity rather than an exception.
            _DeltaTimeInSec = 1 / _Frequency;

            if (InputChannels.Count != 1 || OutputChannels.Count != 1)
            {
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Filters the whole current Samples buffer. LostFrameFlag needs at least as many
        /// entries as there are filtered samples.
        /// </summary>
        public override void ProcessData()
        {
            List<double> orSamples = InputChannels[0].Samples.ToList();
            double[] newSamples = Butterworth(InputChannels[0].Samples.ToArray(), _DeltaTimeInSec, _CutoffFrequency);
            for (int i = 0; i < newSamples.Count(); i++)
            {
                OutputChannels[0].AddSample(newSamples[i], InputChannels[0].LostFrameFlag[i]);
            }
        }
    }
}
