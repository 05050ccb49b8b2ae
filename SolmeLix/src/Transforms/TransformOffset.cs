/*
 * Adds a fixed offset to every sample of each input channel and writes the result to the output
 * channel at the same index, so output count must match input count.
 */
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;

namespace SolmeLix.Transforms
{
    public class TransformOffset : Transform
    {
        private double mOffset;

        /// <summary>
        /// Delegates with displayOffset true, so the name shows the value, e.g. 2.5 gives
        /// "Offset_2.5".
        /// </summary>
        public TransformOffset(float offset) : this(offset, true)
        {
        }

        public TransformOffset(double offset, bool displayOffset)
        {
            mOffset = offset;
            Name = displayOffset ? $"Offset_{offset}" : "Offset";
        }

        public override void ProcessData()
        {
            for (int chan = 0; chan < InputChannels.Count; chan++)
            {
                var data = InputChannels[chan].Samples;
                for (int sample = 0; sample < data.Count; sample++)
                {
                    // In static mode the lost-frame flag is forced false and the triggered flag
                    // true; otherwise both flags are copied per sample, so they must be as long as
                    // Samples.
                    if (!Static)
                        OutputChannels[chan].AddSample(data[sample] + mOffset, InputChannels[chan].LostFrameFlag[sample], InputChannels[chan].TriggeredSampleFlags[sample]);
                    else
                        OutputChannels[chan].AddSample(data[sample] + mOffset, false, true);
                }
            }
        }
    }
}
