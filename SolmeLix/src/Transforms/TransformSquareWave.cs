/*
 * Generates a unit square wave of +1 or -1 at a fixed frequency on one output channel, one sample
 * per input sample. Input values are ignored; only the sample count and sample rate are used.
 * mIndex holds the phase between calls so that blocks join without a jump.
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
    public class TransformSquareWave : Transform
    {
        private float mFrequency;
        /// <summary>
        /// Phase in cycles, kept in [0, 1) and shared across calls to keep phase between blocks.
        /// </summary>
        private float mIndex;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="frequency"></param>
        public TransformSquareWave(float frequency)
        {
            Name = "Square_Wave";
            mFrequency = frequency;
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
                throw new TransformChainException("Only one input and output channel allowed per Square Wave Transform.");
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
            for (int i = 0; i < InputChannels[0].Samples.Count; i++)
            {
                // Phases from 0 to 0.5 give +1 and the second half of the cycle gives -1. For
                // example, 1000 Hz sampling at 200 Hz steps by 0.2 and yields +1, +1, +1, -1, -1
                // per cycle.
                double value = Math.Sin(2 * Math.PI * mIndex) >= 0 ? 1 : -1;
                mIndex += (float)(mFrequency / InputChannels[0].SampleRate);
                // Dropping the whole part keeps the phase in [0, 1); for a negative frequency,
                // Floor wraps it upward instead.
                mIndex -= (float)Math.Floor(mIndex);

                OutputChannels[0].AddSample(value, false, true);
            }
        }
    }
}
