/*
 * Converts stored trial data into time-value series per channel, using the channel converters and
 * trigger offsets from a TrialInfo. The constructor sets both trigger times once, so GetYTData can
 * be called repeatedly for any range of frames. Each call parses the requested frames using their
 * global frame index.
 */
using SolmeLix.DataConverters.Models;

namespace SolmeLix.DataConverters
{
    public class StaticDataYTConverter
    {
        private readonly YTDataConverter _converter;
        private readonly TrialInfo _trialInfo;

        public StaticDataYTConverter(TrialInfo trial)
        {
            _converter = new YTDataConverter(trial.ChannelInfo, trial.FrameConcatenationLength);
            _converter.SetStartTriggerTime(trial.StartTriggerOffset);
            // Because the stop time is always set here, the trial's last frame is trimmed whenever
            // it is converted.
            _converter.SetStopTriggerTime(trial.StopTriggerOffset);
            _trialInfo = trial;
        }

        /// <summary>
        /// firstDataFrameGlobalFrameIndex is the global index of data[0], and every frame in data
        /// is converted.
        /// </summary>
        public Dictionary<Guid, List<(double, double)>>[] GetYTData(Dictionary<Guid, (ushort offset, List<double> data)>[] data, int firstDataFrameGlobalFrameIndex)
        {
            int conversionStartOffset = 0;
            int numConcatenatedFramesToConvert = data.Length;
            return GetYTData(data, firstDataFrameGlobalFrameIndex, conversionStartOffset, numConcatenatedFramesToConvert);
        }

        public Dictionary<Guid, List<(double, double)>>[] GetYTData(Dictionary<Guid, (ushort offset, List<double> data)>[] data, int firstDataFrameGlobalFrameIndex, int conversionStartOffset, int numConcatenatedFramesToConvert)
        {
            // Example: 5 frames with a start offset of 2 allow 1 to 3 frames, taken from data[2]
            // onward with global indices first + 2 onward.
            int conversionEndTime = (data.Length) - conversionStartOffset;

            if (numConcatenatedFramesToConvert < 1 || numConcatenatedFramesToConvert > conversionEndTime)
            {
                throw new ArgumentException($"Unexpected argument (numConcatenatedFramesToConvert {numConcatenatedFramesToConvert}). Must be between 1 and {conversionEndTime}");
            }

            var parsedFrames = new Dictionary<Guid, List<(double time, double value)>>[numConcatenatedFramesToConvert];
            for (int f = 0; f < numConcatenatedFramesToConvert; f++)
            {
                int offset = conversionStartOffset + f;
                int dataFrameGlobalFrameIndex = firstDataFrameGlobalFrameIndex + offset;
                // Only the trial's final frame enables stop-time trimming in Parse.
                bool isLastFrame = dataFrameGlobalFrameIndex == _trialInfo.TotalNumConcatenatedFrames - 1;
                // Stored data has no events, so ParsedEvents stays empty.
                YTData ytData = _converter.Parse(ConvertToChannelFrameData(data[offset]), frameEvents: null, dataFrameGlobalFrameIndex, isLastFrame);
                parsedFrames[f] = ytData.ParsedData;
            }

            return parsedFrames;
        }

        private IEnumerable<Models.ChannelFrameData> ConvertToChannelFrameData(Dictionary<Guid, (ushort offset, List<double> data)> channelData)
        {
            foreach (var e in channelData)
            {
                var channGuid = e.Key;
                var offset = e.Value.offset;
                var data = e.Value.data;
                yield return new ChannelFrameData(channGuid, offset, data);
            }
        }
    }
}
