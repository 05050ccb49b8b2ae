using System;
using SolmeLix.Contracts;
using SolmeLix.Utils.TrignoLink;

namespace SolmeLix.Components.TrignoLink
{
    /// <summary>
    /// Base of every sensor relayed by a Trigno Link: the link it came through, its type byte and
    /// the mode byte the link forwards and device memory keeps.
    /// </summary>
    public abstract class SensorTrignoLink : Component, ITrignoLinkComponent
    {
        /// <summary>
        /// Index of the link (into the data source's comms) that found the sensor.
        /// </summary>
        public int DeviceIdx;

        /// <summary>
        /// Low 24 bits of the sensor number or MAC address that the Guid was made from
        /// (TrignoLinkDataSource.CreateSensorGUID), the width a device memory entry holds.
        /// </summary>
        public int Sid { get; }

        /// <summary>
        /// The device type byte reported in the scan.
        /// </summary>
        public byte Type { get; }

        public bool IsSelected { get; set; }

        /// <summary>
        /// Mode byte sent to the sensor and stored in the low seven bits of its memory entry.
        /// </summary>
        public virtual byte LinkMode { get; set; }

        public TrignoLinkCompConfig Configuration
        {
            get { return InternalConfiguration as TrignoLinkCompConfig; }
            set { InternalConfiguration = value; }
        }

        public TrignoLinkProperties Properties
        {
            get { return InternalProperties as TrignoLinkProperties; }
            set { InternalProperties = value; }
        }

        protected SensorTrignoLink(Guid id, byte type, int deviceIndex) : base(id)
        {
            Type = type;
            DeviceIdx = deviceIndex;
            Sid = BitConverter.ToInt32(id.ToByteArray(), 0) & 0xFFFFFF;
            Configuration = new TrignoLinkCompConfig();
            Properties = new TrignoLinkProperties();
        }
    }
}
