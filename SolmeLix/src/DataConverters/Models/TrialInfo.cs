/*
 * Describes a recorded trial for StaticDataYTConverter: the channel converters, total frame count,
 * frames per concatenated frame, and start and stop trigger offsets in microseconds. The trigger
 * setters overwrite freely, but their values are read only when a StaticDataYTConverter is
 * constructed.
 */
namespace SolmeLix.DataConverters.Models
{
	public class TrialInfo
	{
		internal ushort StopTriggerOffset { get; private set; } = YTDataConverter.NO_STOP_TRIGGER;

		public TrialInfo( IReadOnlyDictionary<Guid, ChannelYTConverterBase> channelInfo,int totalNumConcatenatedFrames, int frameConcatenationLength)
		{
			ChannelInfo = channelInfo;
			TotalNumConcatenatedFrames = totalNumConcatenatedFrames;
			FrameConcatenationLength = frameConcatenationLength;
		}

        internal IReadOnlyDictionary<Guid, ChannelYTConverterBase> ChannelInfo { get; }

        internal int TotalNumConcatenatedFrames { get; }

        internal int FrameConcatenationLength { get; }

        internal ushort StartTriggerOffset { get; private set; }

        public void SetStartTriggerOffset(ushort offset)
		{
			StartTriggerOffset = offset;
		}

        public void SetStopTriggerOffset(ushort offset)
        {
            StopTriggerOffset = offset;
        }
    }
}
