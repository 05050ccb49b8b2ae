/*
 * Passes input channels through unchanged. ConfigureTransform registers each input channel as its
 * own output and maps its id to itself. VerifyChanConfiguration requires the native sample rates
 * to match at each index. ProcessData copies samples, together with their lost-frame and trigger
 * flags, only where the input and output at an index differ.
 */
using System;
using System.Collections.Generic;
using SolmeLix.Exceptions;
using SolmeLix.Channels;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class TransformRawData : Transform
    {
        /// <summary>
        /// 
        /// </summary>
        public TransformRawData()
        {
            Name = "Raw_Data";
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="transformInputChans"></param>
        public override void ConfigureTransform(List<Channel> transformInputChans)
        {
            if (!Initialized)
            {
                SetOutputChannelCounts(transformInputChans.Count);
                SetInputChannelCounts(transformInputChans.Count);

                foreach (var input in transformInputChans)
                {
                    AddIChan(input);
                    // The same channel is added as both input and output, so the parent map entry
                    // below points the channel's id at itself.
                    AddOChan(input);

                    // Map outputchannel to inputchannels
                    ChannelParentMap.Add(input.Id, new Guid[] { input.Id });
                }

                Initialized = true;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        /// <exception cref="TransformChainException"></exception>
        public override bool VerifyChanConfiguration()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // The rates must be exactly equal; any difference throws and names the index that
                // failed.
                if (Math.Abs(InputChannels[i].NativeSampleRate - OutputChannels[i].NativeSampleRate) != 0)
                {
                    throw new TransformChainException($"Input channel {i} and Output channel {i} sample rates do not match.");
                }
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // When an output is its own input, its samples are already in place and the copy
                // is skipped.
                if (InputChannels[i] != OutputChannels[i])
                {
                    IReadOnlyList<double> inputIChan = InputChannels[i].Samples;
                    for (int j = 0; j < inputIChan.Count; j++)
                    {
                        OutputChannels[i].AddSample(inputIChan[j],
                            InputChannels[i].LostFrameFlag[j], InputChannels[i].TriggeredSampleFlags[j]);
                    }
                }
            }
        }
    }
}
