/*
 * Represents an event-marker channel with a random Id and variable timing. Samples per frame and
 * sample size are both -1, samples pass through unscaled, and the marker's source and type are
 * recorded.
 */
using SolmeLix.Utils;

namespace SolmeLix.Channels.Trigno
{
    public class ChannelEventMarker : ChannelTrigno
    {
        public MarkerSource EventSource;

        public MarkerType EventType;

        public ChannelEventMarker(string channelName, MarkerSource source, MarkerType type)
            : base(new ChannelMetaData(), -1, -1, Units.UNKNOWN, ChannelTiming.Variable)
        {
            Name = channelName;
            InternalName = channelName;
            Type = ChannelTypes.Event;
            EventType = type;
            EventSource = source;
        }

        public override double GetScaledSample(double sample)
        {
            return sample;
        }
    }
}
