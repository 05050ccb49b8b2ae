using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Components;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Utils.TrignoLink;

namespace SolmeLix.Components.TrignoLink
{
    /// <summary>
    /// Bluetooth EMG sensor whose samples arrive in fixed 13.5 ms frames at a rate set by Mode and
    /// the connection interval.
    /// </summary>
    public class SensorTrignoLinkAvanti : SensorTrignoLinkBT
    {
        public enum AvantiMode
        {
            SR_1    = 0x0B,
            SR_10   = 0x0C,
            SR_20   = 0x0D,
            SR_30   = 0x0E,
            SR_40   = 0x0F,
            SR_57   = 0x10,
            /// <summary>
            /// Command byte that zeroes the sensor after a mode change (LinkUtils.SendBLECommand),
            /// the code after the sample rate commands.
            /// </summary>
            ZERO_COMMAND = 0x11
        }

        public AvantiMode Mode;

        internal int SampleRate() 
        {
            switch (Mode)
            {
                case AvantiMode.SR_1:
                    return 1;
                case AvantiMode.SR_10:
                    return 10;
                case AvantiMode.SR_20:
                    return 20;
                case AvantiMode.SR_30:
                    return 30;
                case AvantiMode.SR_40:
                    return 40;
                case AvantiMode.SR_57:
                    return 57;
                default:
                    // An unknown mode gives -1, which makes SampleFrequency negative.
                    return -1;
            }
        }

        internal double SampleFrequency()
        {
            //samplingFrequency = 1000 * samplingRate / (1.25 * connectionInterval)
            return 1000 * SampleRate() / (1.25 * (InternalConfiguration as TrignoLinkCompConfig).BT_ConnectionInterval);
        }

        internal SensorTrignoLinkAvanti(Guid id, byte type, ulong MAC_Address, int deviceIndex, byte rssi): base(id, type, MAC_Address, deviceIndex, rssi) 
        {                        
            // The base constructor has already run LoadConfiguration, when Mode and the connection
            // interval were not set yet, so it runs again here once they are set.
            Mode = AvantiMode.SR_40;
            (InternalConfiguration as TrignoLinkCompConfig).BT_ConnectionInterval = 24;
            LoadConfiguration();
        }

        internal override void LoadConfiguration()
        {
            //Set up local things
            Chans = new List<Channel>();
            // About 1333.3 Hz * 0.0135 s = 18 samples per frame with the defaults; the cast
            // truncates.
            Chans.Add(new AvantiBLEChannelLink (ChannelTypes.EMG, Units.MILLIVOLTS, "EMG", samplesPerFrame: (int)(SampleFrequency() * 0.0135))); //0.0135s Frame interval
        }

        internal override void ParseFrames(FwFrame f)
        {
            //Get the data and parse it into our channels
            byte[] data = (f as TrignoFrame).GetFrameData();

            if (data.Length == 0)
                return;
            
            // The data is read as 16-bit big-endian pairs, which requires an even length; an odd
            // trailing byte would index past the end.
            for (int i = 0; i < data.Length; i = i + 2)
            {
                //combine the frame data bytes into a 16-bit value
                int frameData = data[i] << 8;
                frameData += data[i + 1];

                //convert to a voltage value
                double voltageDouble = (frameData * 5.035400390625e-05);

                //add to our channel
                Chans[0].AddSample(voltageDouble);
            }

            //Send to the base class info about the times added
            AddTimeOffsets((f as TrignoFrame).StartTime);
        }

        class AvantiBLEChannelLink : ChannelLink
        {
            internal AvantiBLEChannelLink (ChannelTypes type, Units unit, string channelName,
                int samplesPerFrame) : base (type: type, unit: unit, channelName: channelName,
                dataOut: true, scaleFactor: -1, deltaX: 0.0135, timing: ChannelTiming.Fixed)
            {
                // Rate is samples per frame over the frame interval; 18 / 0.0135 gives about 1333
                // Hz.
                SampleRate = (double)samplesPerFrame / FrameInterval;
            }

            public override double SampleRate { get; }
        }
    }
}
