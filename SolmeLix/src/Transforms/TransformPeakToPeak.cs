/*
 * Reduces each input channel's current block to one output sample, its maximum minus its minimum,
 * written to the output at the same index; e.g. the block -2, 1, 3 gives 5.
 */
using System.Linq;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class TransformPeakToPeak : Transform
    {
        /// <summary>
        /// 
        /// </summary>
        public TransformPeakToPeak()
        {
            Name = "Peak_to_Peak";
        }

        /// <summary>
        /// 
        /// </summary>
        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // Max and Min throw on an empty sequence, so each input needs at least one sample
                // per call. The flags written are fixed at false and true.
                OutputChannels[i].AddSample(InputChannels[i].Samples.Max() - InputChannels[i].Samples.Min(), 
                    false, true);
            }
        }
    }
}
