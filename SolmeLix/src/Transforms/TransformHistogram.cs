/*
 * Counts, per input channel, the buffered samples that fall strictly inside any range assigned to
 * that channel, and appends that count as one sample to the output channel of the same index. All
 * ranges sit in one list and are picked per channel by InputChannelIndex. A sample inside two
 * overlapping ranges is counted once for each.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    // Counts how many samples of each channel fall within the ranges assigned to that channel.
    public class TransformHistogramRange
    {
        /// <summary>
        /// Ranges whose index matches no input channel are never consulted.
        /// </summary>
        public Int32 InputChannelIndex;
        // the minimum range of vaules to count occurrences of
        public float RangeMinimum;
        // the maximum range of vaules to count occurrences of
        public float RangeMaximum;

        public TransformHistogramRange(Int32 InputChannelIndex, float RangeMinimum, float RangeMaximum)
        {
            this.InputChannelIndex = InputChannelIndex;
            this.RangeMaximum = RangeMaximum;
            this.RangeMinimum = RangeMinimum;
        }
    }

    public class TransformHistogram : Transform
    {
        public List<TransformHistogramRange> Ranges;
        public Int32 RangeCheckWidth;

        public TransformHistogram(int inputChans, int outputChans,  Int32 RangeCheckWidth, List<TransformHistogramRange> Ranges) : base(inputChans, outputChans, null, null, null)
        {
            this.Ranges = Ranges;
            this.RangeCheckWidth = RangeCheckWidth;
        }

        public void AddRange(TransformHistogramRange newRange)
        {
            Ranges.Add(newRange);
        }

        public override bool VerifySampleRates()
        {
            // Input channel i feeds output channel i, so the two counts must be equal.
            if (InputChannels.Count != OutputChannels.Count)
                return false;
            return true;
        }

        public override void ProcessData()
        {
            List<double> result = new List<double>();
            for (int i = 0; i < InputChannels.Count; i++)
            {
                OutputChannels[i].AddSample(GetOccurrences(i, InputChannels[i].Samples));
                
            }
        }

        public int GetOccurrences(int channel, IReadOnlyList<double> samples)
        {
            int count = 0;
            // A channel with no ranges yields a count of zero.
            List<TransformHistogramRange> temp = Ranges.Where(x => x.InputChannelIndex == channel).ToList();
            
            for (int i = 0; i < samples.Count; i++)
            {
                foreach (TransformHistogramRange thr in temp)
                {
                    // Both bounds are exclusive: for the range 1 to 5, the sample 3 counts but 1
                    // and 5 do not.
                    if(samples[i] > thr.RangeMinimum && samples[i] < thr.RangeMaximum)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }
}
