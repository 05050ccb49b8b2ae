/*
 * Reduces each input channel's current block to one output sample, the value Signals.Metrics.RMS
 * computes over the block, written to the output at the same index.
 */
using System.Linq;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class TransformRMS : Transform
    {
        /// <summary>
        /// 
        /// </summary>
        public TransformRMS()
        {
            Name = "RMS";
        }

        /// <summary>
        /// 
        /// </summary>
        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // The samples are copied into an array for the library call, and the flags written
                // are fixed at false and true.
                OutputChannels[i].AddSample(Signals.Metrics.RMS(InputChannels[i].Samples.ToList().ToArray()), false, true);
            }
        }
    }
}
