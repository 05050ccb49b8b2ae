/*
 * Pass-through channels that hold derived or copied data: samples are returned unchanged. One
 * constructor clones another channel's naming, layout, limits and rates under a suffixed name; the
 * others set layout directly or only forward metadata.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Channels.Transform
{
    class NamespaceDoc
    {
    }

    public class ChannelTransform : Channel
    {
        /// <summary>
        /// Carried from channel to channel when one transform is built from another.
        /// </summary>
        public double InitialOffset;
        public ChannelTransform(double frameInterval, int samplesPerFrame,
            Units unit, ChannelTiming channelTiming, double sampleRate) :
            base(new ChannelMetaData() { }, unit, channelTiming)
        {
            FrameInterval = frameInterval;
            SamplesPerFrame = samplesPerFrame;
            Unit = unit;
            SampleRate = sampleRate;
        }
        /// <summary>
        /// Leaves SampleRate at its default of 0, since the get-only property can only be set in a
        /// constructor.
        /// </summary>
        public ChannelTransform(double frameInterval, int samplesPerFrame,
            Units unit, ChannelTiming channelTiming) :
            base(new ChannelMetaData() { }, unit, channelTiming)
        {
            FrameInterval = frameInterval;
            SamplesPerFrame = samplesPerFrame;
            Unit = unit;
        }
        public ChannelTransform(Channel baseChan, string addOn, Units unit) : base(new ChannelMetaData() { }, unit, baseChan.ChannelTiming)
        {
            // Example: a base channel named "EMG1" with addOn "RMS" yields "EMG1_RMS"; the
            // internal name gets the same suffix.
            Name = baseChan.Name + "_" + addOn;
            InternalName = baseChan.InternalName + "_" + addOn;
            Type = baseChan.Type;
            NativeSampleRate = baseChan.NativeSampleRate;
            FrameInterval = baseChan.FrameInterval;
            SamplesPerFrame = baseChan.SamplesPerFrame;
            MinValue = baseChan.MinValue;
            MaxValue = baseChan.MaxValue;
            SampleSize = baseChan.SampleSize;
            SampleRate = baseChan.SampleRate;

            //copy over initial offset if a transform
            if (baseChan is ChannelTransform)
            {
                InitialOffset = ((ChannelTransform)baseChan).InitialOffset;
            }
        }

        public ChannelTransform(ChannelMetaData baseChan, Units unit, ChannelTiming timing) : base(baseChan, unit, timing)
        {

        }

        public override double GetScaledSample(double sample)
        {
            return sample;
        }

        public override double SampleRate { get; }
    }
}
