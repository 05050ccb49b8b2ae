/*
 * Generates a sine wave of fixed frequency and amplitude on one output channel, one sample per
 * input sample. The input supplies only the sample count and sample rate; its values are ignored.
 * mIndex keeps the sample position between calls, so consecutive blocks join without a jump in
 * phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels.Transform;
using SolmeLix.Channels;
using SolmeLix.Utils;
using SolmeLix.Exceptions;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class TransformSineWave : Transform
    {
        private float mFrequency;
        private float mAmplitude;
        /// <summary>
        /// Sample counter kept across calls so the phase carries on between blocks; it is wrapped
        /// back by one period so it stays small.
        /// </summary>
        private float mIndex;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="frequency"></param>
        /// <param name="amplitude"></param>
        public TransformSineWave(float frequency, float amplitude)
        {
            Name = "Sine_Wave";
            mFrequency = frequency;
            mAmplitude = amplitude;
            mIndex = 0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        /// <exception cref="TransformChainException"></exception>
        public override bool VerifyChanConfiguration()
        {
            if (InputChannels.Count != 1 || OutputChannels.Count != 1)
            {
                throw new TransformChainException("Only one input and output channel allowed per Sine Wave Transform.");
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="transformInputChans"></param>
        /// <param name="outputGUIDs"></param>
        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // Custom ids are used only when there is exactly one id per input.
            bool custom = (transformInputChans.Count == outputGUIDs.Count);
            if (!Initialized)
            {
                for (int i = 0; i < transformInputChans.Count; i++)
                {
                    AddInputOutputPair(transformInputChans[i], custom ? outputGUIDs[i] : Guid.NewGuid()).Type = ChannelTypes.ANALOG;
                }

                // The counts are fixed at one, and VerifyChanConfiguration rejects any other
                // number of channels.
                SetOutputChannelCounts(1);
                SetInputChannelCounts(1);

                Initialized = true;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public override void ProcessData()
        {
            // The period is measured in samples, e.g. 1000 Hz sampling at 50 Hz gives 20. A zero
            // frequency gives an infinite period, so mIndex never wraps and every value is 0.
            double period = InputChannels[0].SampleRate / Math.Abs((double)mFrequency);
            for (int i = 0; i < InputChannels[0].Samples.Count; i++)
            {
                double value = mAmplitude * Math.Sin(2 * Math.PI * mIndex * mFrequency / InputChannels[0].SampleRate);
                mIndex++;
                // Subtracting one period moves the phase by a whole turn, so the sine is
                // unchanged. With a period of 33.33, the index goes from 34 to about 0.67.
                if (mIndex >= period)
                {
                    mIndex = (float)(mIndex - period);
                }

                OutputChannels[0].AddSample(value, false, true);
            }
        }
    }
}
