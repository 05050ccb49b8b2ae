/*
 * Wraps each list of simulated values in a SimFrame tagged with the component id and a counter
 * starting at zero, then queues it for a consumer.
 */
using SolmeLix.Frames;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SolmeLix.Utils.Simulated
{
    internal class SimFrameBuilder
    {
        private readonly BlockingCollection<FwFrame> OutputQueue;
        private readonly System.Guid Id;
        private uint FrameNumber;

        public SimFrameBuilder(System.Guid componenetId, BlockingCollection<FwFrame> queue)
        {
            Id = componenetId;
            OutputQueue = queue;
            FrameNumber = 0;
        }

        public void ProcessFrame(List<double> data, ushort offset)
        {
            SimFrame frame = new SimFrame(Id, FrameNumber, data, offset);
            OutputQueue.Add(frame);
            FrameNumber++;
        }

        public void EndFrameProcess()
        {
            // After this the queue takes no more frames, so later ProcessFrame calls throw;
            // consumers finish once it drains.
            OutputQueue.CompleteAdding();
        }
    }
}
