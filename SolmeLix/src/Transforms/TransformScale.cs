/*
 * Multiplies every sample of each input channel by a fixed factor and writes the products to the
 * output at the same index, e.g. a factor of 2.5 turns 4.0 into 10.0.
 */
namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class TransformScale : Transform
    {
        private float mScale;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="scale"></param>
        public TransformScale(float scale)
        {
            mScale = scale;
            // The factor is part of the name, e.g. Scale_2.5.
            Name = $"Scale_{mScale}";
        }

        /// <summary>
        /// 
        /// </summary>
        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                for (int j = 0; j < InputChannels[i].Samples.Count; j++)
                {
                    // When Static is set, the input's lost-frame and trigger flags are not read
                    // and fixed values are written; otherwise each product keeps the flags of its
                    // input sample.
                    if (Static)
                    {
                        OutputChannels[i].AddSample(
                        InputChannels[i].Samples[j] * mScale,
                        false,
                        true
                        );
                    }
                    else
                    {
                        OutputChannels[i].AddSample(
                        InputChannels[i].Samples[j] * mScale,
                        InputChannels[i].LostFrameFlag[j],
                        InputChannels[i].TriggeredSampleFlags[j]
                        );
                    }
                }
            }
        }
    }
}
