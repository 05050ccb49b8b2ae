/*
 * Produces an envelope of one input channel: each sample is high-pass filtered, made positive with
 * an absolute value, then low-pass filtered. The result goes to the single output channel with the
 * input sample's lost-frame flag. VerifySampleRates builds both filters from the input sample
 * rate, so it must run before ProcessData, and calling it again replaces them with new instances.
 */
using Stateless;
using System;
using System.Collections.Generic;

namespace SolmeLix.Transforms
{
    public class TransformImpactFilter : Transform
    {
        double _Frequency;

        double _LowFrequency;
        double _HighFrequency;

        FilterButterworth _LowPassFilter;
        FilterButterworth _HighPassFilter;

        public TransformImpactFilter(int inputChans, int outputChans, double lowFrequency, double highFrequency) : base(inputChans, outputChans, null, null, null) 
        {
            _LowFrequency = lowFrequency;
            _HighFrequency = highFrequency;

        }

        public override bool VerifySampleRates()
        {
            _Frequency = InputChannels[0].SampleRate;

            _HighPassFilter = new FilterButterworth(_HighFrequency, InputChannels[0].SampleRate, FilterButterworth.PassType.Highpass, 1.414213562);
            _LowPassFilter = new FilterButterworth(_LowFrequency, InputChannels[0].SampleRate, FilterButterworth.PassType.Lowpass, 1.414213562);

            if (InputChannels.Count != 1 || OutputChannels.Count != 1)
            {
                return false;
            }

            return true;
        }


        public override void ProcessData()
        {
            List<double> samples = InputChannels[0].Samples.ToList();

            for (int i = 0; i < samples.Count; i++)
            {
                // ProcessData never recreates the filter fields, so consecutive batches go through
                // the same filter objects.
                _HighPassFilter.Update(samples[i]);
                double newSample = _HighPassFilter.Value;

                newSample = Math.Abs(newSample);

                _LowPassFilter.Update(newSample);
                double finalSample = _LowPassFilter.Value;

                OutputChannels[0].AddSample(finalSample, InputChannels[0].LostFrameFlag[i]);
            }

        }
    }
}
