using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Frames;
using SolmeLix.Utils;

namespace SolmeLix.Components.TrignoLink
{
    /// <summary>
    /// Pressure insole over Bluetooth. A packet payload is a run of samples, each a 2-byte
    /// little-endian body length followed by the body: a 4-byte little-endian timestamp, then one
    /// little-endian 32-bit float per channel in channel order (16 pressure cells, total force,
    /// centre of pressure X and Y). A sample may continue in the next packet.
    /// </summary>
    public class SensorTrignoLinkMoticon : SensorTrignoLinkBT
    {
        internal SensorTrignoLinkMoticon(Guid id, byte type, ulong MAC_Address, int deviceIndex, byte rssi) : base(id, type, MAC_Address, deviceIndex, rssi) { }

        /// <summary>
        /// The timestamp at the start of a sample body, or 0 when the body is too short to hold one.
        /// </summary>
        public static int RipTimestamp(byte[] sample)
        {
            return sample.Length < 4 ? 0 : BitConverter.ToInt32(sample, 0);
        }

        /// <summary>
        /// Splits the first count bytes into sample bodies (length headers removed). A trailing
        /// partial sample is returned with its header, with the number of bytes it still lacks, or
        /// -1 when not even its length could be read.
        /// </summary>
        public static (byte[][] Samples, byte[] IncompleteSample, int MissingBytes) PartitionData(byte[] data, int count)
        {
            var samples = new List<byte[]>();
            int i = 0;
            while (i + 2 <= count)
            {
                int end = i + 2 + BitConverter.ToUInt16(data, i);
                if (end > count)
                {
                    return (samples.ToArray(), data[i..count], end - count);
                }
                samples.Add(data[(i + 2)..end]);
                i = end;
            }
            return (samples.ToArray(), data[i..count], i < count ? -1 : 0);
        }

        internal override void LoadConfiguration()
        {
            Chans = new List<Channel>();
            for (int i = 1; i <= 16; i++)
            {
                Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N_4cm2, $"Pressure {i}", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
            }
            Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.N, "Total Force", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.Coordinate, Units.UNKNOWN, "COP X", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.Coordinate, Units.UNKNOWN, "COP Y", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
        }

        internal override void ParseFrames(FwFrame f)
        {
            byte[] data = (f as TrignoFrame).GetFrameData();
            for (int i = 0; i < Chans.Count && 8 + 4 * i <= data.Length; i++)
            {
                Chans[i].AddSample(BitConverter.ToSingle(data, 4 + 4 * i));
            }
            AddTimeOffsets((f as TrignoFrame).StartTime);
        }
    }
}
