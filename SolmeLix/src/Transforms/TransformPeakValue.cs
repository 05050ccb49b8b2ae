/*
 * Tracks a running maximum per input channel across calls. On each call it emits two samples per
 * input: the peak value, and the time within the current block at which a new peak was found.
 * ConfigureTransform builds the paired outputs at indices 2i and 2i+1 and starts every peak at
 * Single.MinValue. ProcessData raises the peaks held in mPeak, and ClearBufferedData resets them
 * so that a new run starts from scratch. GetPeakValue exposes that same array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using SolmeLix.Channels.Transform;
using SolmeLix.Channels;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class TransformPeakValue : Transform
    {
        /// <summary>
        /// One entry per input, stored as float even though samples are double, so a stored peak
        /// can differ slightly from the sample it came from.
        /// </summary>
        private float[] mPeak;

        /// <summary>
        /// 
        /// </summary>
        public TransformPeakValue()
        {
            Name = "Peak_Value";
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public float[] GetPeakValue()
        {
            // Returns the array itself rather than a copy, so callers see later updates and
            // resets.
            return mPeak;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="transformInputChans"></param>
        /// <param name="outputGUIDs"></param>
        /// <exception cref="TransformChainException"></exception>
        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            if (!Initialized)
            {

                // Output ids must be absent or exactly two per input; e.g. 3 inputs need 0 or 6
                // ids, and any other count throws.
                if ((transformInputChans.Count * 2 != outputGUIDs.Count) && outputGUIDs.Count != 0)
                {
                    throw new TransformChainException(
                        $"Error, number of output channel IDs recieved: {outputGUIDs.Count}, expected {transformInputChans.Count * 2}");
                }

                // With custom ids, pairA takes id 2i and pairB takes id 2i+1, matching the output
                // order that ProcessData writes.
                bool custom = (transformInputChans.Count * 2 == outputGUIDs.Count);
                // variables to hold peak per input channel

                mPeak = new float[transformInputChans.Count];
                // setup the channel transform for each input channel
                for (int i = 0; i < transformInputChans.Count; i++)
                {
                    // intialize each peak to the lowest value
                    mPeak[i] = Single.MinValue;

                    // setup the input channels for this transform
                    AddIChan(transformInputChans[i]);

                    // the peak pair
                    var pairA = new ChannelTransform(
                        transformInputChans[i],
                        Name,
                        transformInputChans[i].Unit)
                    { Id = (custom) ? outputGUIDs[i * 2] : Guid.NewGuid() };

                    var pairB = new ChannelTransform(
                        transformInputChans[i],
                        Name,
                        transformInputChans[i].Unit)
                    { Id = (custom) ? outputGUIDs[i * 2 + 1] : Guid.NewGuid() };

                    // setup the output channels for this transform                    
                    AddOChan(pairA);
                    AddOChan(pairB);

                    // Map outputchannel to inputchannels
                    ChannelParentMap.Add(pairA.Id, new Guid[] { transformInputChans[i].Id });
                    ChannelParentMap.Add(pairB.Id, new Guid[] { transformInputChans[i].Id });
                }

                // Initialized is set here, so a second call does not add the channels again.
                Initialized = true;
                SetInputChannelCounts(transformInputChans.Count);
                SetOutputChannelCounts(transformInputChans.Count * 2);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public override void ProcessData()
        {
            // The peak carries over from earlier calls, so a block can only raise it; it falls
            // only when ClearBufferedData runs.
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // index stays 0 when no sample in this block beats the carried peak, so the time
                // output is then 0.
                int index = 0;
                for (int j = 0; j < InputChannels[i].Samples.Count; j++)
                {
                    if (InputChannels[i].Samples[j] > mPeak[i])
                    {
                        mPeak[i] = (float)InputChannels[i].Samples[j];
                        index = j;
                    }
                }
                OutputChannels[i * 2].AddSample(mPeak[i], false, true);
                // The peak time is index / SampleRate, e.g. index 250 at 1000 Hz gives 0.25.
                OutputChannels[i * 2 + 1].AddSample(index * (1.0 / InputChannels[i].SampleRate), false, true);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        internal override void ClearBufferedData()
        {
            // Each peak returns to the lowest float, so the next sample above Single.MinValue
            // replaces it.
            for (int i = 0; i < mPeak.Length; i++)
            {
                mPeak[i] = Single.MinValue;
            }
        }
    }
}
