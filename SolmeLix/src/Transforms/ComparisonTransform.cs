/*
 * Turns each sample position of several input channels into every channel's percentage share of
 * the summed absolute values at that position, writing channel i's share to output channel i.
 */
using System;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Exceptions;

namespace SolmeLix.Transforms
{
    public class ComparisonTransform : Transform
    {
        public ComparisonTransform()
        {
            Name = "Comparison";
        }

        /// <summary>
        /// Requires one output per input and equal SamplesPerFrame across inputs; a bad setup
        /// throws rather than returning false.
        /// </summary>
        public override bool VerifyChanConfiguration()
        {
            if (InputChannels.Count != OutputChannels.Count)
                throw new TransformChainException("Error: Input and output channel count must be equal.");

            var samplesPerFrame = InputChannels[0].SamplesPerFrame;
            foreach (var c in InputChannels)
                if (c.SamplesPerFrame != samplesPerFrame)
                    throw new TransformChainException(
                        "Error: All input channels must have the same amount of samples per frame");

            return true;
        }

        public override void ProcessData()
        {
            for (var j = 0; j < InputChannels[0].Samples.Count; j++)
            {
                // Example: samples 3 and -1 give a sum of 4, so the outputs are 75 and 25; if all
                // samples are zero, 0/0 yields NaN.
                var sum = InputChannels.Select(x => Math.Abs(x.Samples[j])).Sum();
                // The flags are set only when every input channel has them; Static mode instead
                // writes false and true.
                var lostFrame = InputChannels.All(x => x.LostFrameFlag[j]);
                var isTrigSample = InputChannels.All(x => x.TriggeredSampleFlags[j]);

                var curChanNum = 0;
                foreach (var iChan in InputChannels)
                {
                    var val = Math.Abs(iChan.Samples[j]) / sum * 100;
                    if (!Static)
                        OutputChannels[curChanNum].AddSample(val, lostFrame, isTrigSample);
                    else
                        OutputChannels[curChanNum].AddSample(val, false, true);
                    curChanNum++;
                }
            }
        }
    }
}
