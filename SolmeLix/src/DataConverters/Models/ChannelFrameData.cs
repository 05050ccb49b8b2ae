/*
 * Holds one channel's raw samples for one frame, together with the channel id, the offset in
 * microseconds and whether the packet was dropped.
 */
namespace SolmeLix.DataConverters.Models
{
    public class ChannelFrameData
    {
        public ChannelFrameData(Guid guid, ushort offset, IEnumerable<double> samples, bool isDropped = false)
        {
            Guid = guid;
            Offset = offset;
            Samples = samples;
            IsDropped = isDropped;
        }

        public Guid Guid { get; }
        public ushort Offset { get; }
        public IEnumerable<double> Samples { get; }
        public bool IsDropped { get; }
    }
}
