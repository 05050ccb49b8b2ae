/*
 * Implements a simulated sensor component whose channels come from SimChannels. LoadConfiguration
 * appends those channels to Chans, and UnloadConfiguration clears both lists. ParseFrames then
 * splits each simulated frame's flat sample array among the channels in list order and passes each
 * value to that channel's AddSample. UpdateConfiguration rejects configurations that are not
 * simulated.
 */
using System;
using System.Collections.Generic;
using SolmeLix.Configurations.Component;
using SolmeLix.Utils;
using SolmeLix.Components;
using SolmeLix.Exceptions;
using SolmeLix.Channels;
using SolmeLix.Channels.Simulated;
using SolmeLix.Events;
using SolmeLix.Frames;

namespace SolmeLix.Components.Simulated
{
    public class SensorSim : Component
    {
        public List<ChannelSim> SimChannels = new List<ChannelSim>();

        public SimCompConfig Configuration
        {
            get { return InternalConfiguration as SimCompConfig; }
            set { InternalConfiguration = value; }
        }

        public SensorSim(Guid id) : base(id)
        {
            State = SelectionState.Allocated;
            DecompIsAllowed = false;
        }

        /// <summary>
        /// Only simulated configurations are accepted; any other type throws before the base class
        /// applies it.
        /// </summary>
        internal override void UpdateConfiguration(Configurations.ComponentConfig config)
        {
            if (config.Type != ConfigType.Simulated)
            {
                throw new ComponentException("Error, incorrect configuration applied to trigno sensor " );
            }

            base.UpdateConfiguration(config);
        }

        internal override void LoadConfiguration()
        {
            // Appends without clearing Chans first. ParseFrames pairs Chans and SimChannels by
            // index, so that pairing assumes Chans was empty before this call.
            foreach (var chan in SimChannels)
            {
                Chans.Add(chan);
            }
        }
        internal override void UnloadConfiguration()
        {
            Chans.Clear();
            SimChannels.Clear();
        }

        internal override void ParseFrames(FwFrame f)
        {
            // The as cast yields null for a frame that is not a SimFrame, and the first access to
            // sim then throws NullReferenceException.
            var sim = f as SimFrame;
            var curSample = 0; // counter to keep track of parsing position in the frame

            // Channels take consecutive slices of mData: with 2 and 3 samples per frame, channel 0
            // reads mData[0..1] and channel 1 reads mData[2..4]. A SamplesPerFrame of -1 takes the
            // count from that channel's DataFrames entry for the current frame number.
            for (var chanNum = 0; chanNum < SimChannels.Count; chanNum++)
            {
                var channelSamples = (SimChannels[chanNum].SamplesPerFrame == -1)
                    ? SimChannels[chanNum].DataFrames[(int)sim.FrameNumber].Item2.Count
                    : SimChannels[chanNum].SamplesPerFrame;
                for (var sampleNum = curSample;
                        sampleNum < curSample + channelSamples;
                        sampleNum++)
                    Chans[chanNum].AddSample(sim.mData[sampleNum]);
                curSample += channelSamples;
            }
        }
    }
}
