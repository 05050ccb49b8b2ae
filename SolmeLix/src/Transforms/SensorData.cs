using System;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// From the input device, a Sensor Frame and the associated channels that are contained.
    /// </summary>
    public class SensorData
    {
        /// <summary>
        /// The channel ID that this data originates from... 
        /// e.g, sensor data, transform data, etc.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Whether the packet of this sensor data was dropped.
        /// </summary>
        public Boolean IsDroppedPacket { get; }

        /// <summary>
        /// The position of the data within the frame.
        /// </summary>
        public UInt16 FrameOffset { get; }

        /// <summary>
        /// An Array indexed to the DataChannels setup in the Stream ...
        /// Instead of being channel guid based.
        /// </summary>
        public ChannelData[] ChannelData { get; }

        /// <summary>
        /// Constructor of the Sensor Data.
        /// </summary>
        /// <param name="id">Channel GUID associated with this Sensor.</param>
        /// <param name="drop">bool value.</param>
        /// <param name="frameOffset">The position of the data within the frame.</param>
        /// <param name="channelData">ChannelData values assoc. with the given Sensor.</param>
        public SensorData(Guid id, Boolean drop, UInt16 frameOffset, ChannelData[] channelData)
        {
            // The channelData array is stored as given, not copied, so later changes to it show up
            // here.
            this.Id = id;
            this.IsDroppedPacket = drop;
            this.ChannelData = channelData;
            this.FrameOffset = frameOffset;
        }

    }
}
