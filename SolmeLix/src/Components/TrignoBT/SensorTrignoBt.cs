using System;
using System.Collections.Generic;
using Plugin.BLE.Abstractions.Contracts;
using SolmeLix.Channels;
using SolmeLix.Channels.BT;
using SolmeLix.Contracts;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Utils.TrignoBt;

namespace SolmeLix.Components.TrignoBT
{
    /// <summary>
    /// Bluetooth LE sensor with one EMG channel, filled from the frames of its data notifications.
    /// </summary>
    public class SensorTrignoBt : Component, ITrignoBtComponent
    {
        /// <summary>
        /// The device the adapter discovered for this sensor.
        /// </summary>
        internal IDevice Device;

        internal SensorTrignoBt(IDevice device) : base(device.Id)
        {
            Device = device;
            Properties = new TrignoBtProperties();
            FriendlyName = device.Name;
            InternalName = device.Name;
            ApiTrace.Message("Added " + device.Name);
        }

        public TrignoBTConfig DataSourceConfiguration { get; set; }

        public TrignoBtProperties Properties
        {
            get { return InternalProperties as TrignoBtProperties; }
            set { InternalProperties = value; }
        }

        /// <summary>
        /// One EMG channel of 16-bit samples at range 0; a frame spans frameInterval seconds, so it
        /// holds SampleFrequency * frameInterval samples.
        /// </summary>
        internal override void LoadConfiguration()
        {
            var samplesPerFrame = (int)Math.Round(DataSourceConfiguration.SampleFrequency * DataSourceConfiguration.frameInterval);
            Chans = new List<Channel> { new ChannelBtEmg(samplesPerFrame, (int)NativeSize.EMG, DataSourceConfiguration.frameInterval, 0) { Name = "EMG 1", InternalName = "EMG 1" } };
        }

        /// <summary>
        /// The payload holds the samples as unsigned 16-bit little-endian values. A dropped frame or
        /// one with a wrong checksum adds a frame of lost samples instead.
        /// </summary>
        internal override void ParseFrames(FwFrame f)
        {
            var frame = (BtFrame)f;
            if (!frame.ValidChecksum)
            {
                for (int i = 0; i < Chans[0].SamplesPerFrame; i++)
                {
                    Chans[0].AddSample(0, true);
                }
                return;
            }
            for (int i = 0; i + 1 < frame.ByteBuff.Length; i += 2)
            {
                Chans[0].AddSample(TrignoBTUtils.GetVoltageFromByteArray(frame.ByteBuff, i));
            }
        }
    }
}
