using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Frames;
using SolmeLix.Utils;

namespace SolmeLix.Components.TrignoLink
{
    /// <summary>
    /// Muscle oxygen sensor over Bluetooth. Each data frame holds SmO2 in bytes 0-1 (0.1 % steps)
    /// and THb in bytes 2-3 (0.01 g/dl steps), both unsigned little-endian, the same steps as the
    /// ANT Moxy page.
    /// </summary>
    public class SensorTrignoLinkMoxyBT : SensorTrignoLinkBT
    {
        /// <summary>
        /// Update rate asked of the sensor; the value is the command byte the link forwards
        /// (LinkUtils.SendBLECommand), kept in LinkMode.
        /// </summary>
        public enum UPDATE_TYPE : byte
        {
            NORMAL,
            FAST
        }

        public int StickerNumber;

        public UPDATE_TYPE UpdateType
        {
            get { return (UPDATE_TYPE)LinkMode; }
            set { LinkMode = (byte)value; }
        }

        internal SensorTrignoLinkMoxyBT(Guid id, int stickerNumber, byte type, ulong MAC_Address, int deviceIndex, byte rssi) : base(id, type, MAC_Address, deviceIndex, rssi)
        {
            StickerNumber = stickerNumber;
        }

        internal override void LoadConfiguration()
        {
            Chans = new List<Channel>();
            Chans.Add(new ChannelLink(ChannelTypes.SaturatedHemoglobinPercentage, Units.Percentage, "SmO2", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
            Chans.Add(new ChannelLink(ChannelTypes.TotalHemoglobinConcentration, Units.g_dl, "THb", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
        }

        internal override void ParseFrames(FwFrame f)
        {
            byte[] data = (f as TrignoFrame).GetFrameData();
            Chans[0].AddSample(BitConverter.ToUInt16(data, 0) * 0.1);
            Chans[1].AddSample(BitConverter.ToUInt16(data, 2) * 0.01);
            AddTimeOffsets((f as TrignoFrame).StartTime);
        }
    }
}
