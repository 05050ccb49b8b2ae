using System.Collections.Generic;
using Signals.Utilities;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Base for transforms that run each input channel through its own moving window: input i
    /// feeds MovingWindows[i], whose values go to output i, one per input sample. Subclasses fill
    /// both dictionaries in ConfigureTransform.
    /// </summary>
    public abstract class Windowed : Transform
    {
        protected Dictionary<int, WindowSettings> WindowSettings = new Dictionary<int, WindowSettings>();
        protected Dictionary<int, MovingWindow> MovingWindows = new Dictionary<int, MovingWindow>();

        /// <summary>
        /// Channels are flushed every frame, so Samples holds only the new samples; the windows
        /// keep their state from the frames before.
        /// </summary>
        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                foreach (var sample in InputChannels[i].Samples)
                {
                    OutputChannels[i].AddSample(MovingWindows[i].Next(sample));
                }
            }
        }

        internal override void ClearBufferedData()
        {
            foreach (var window in MovingWindows.Values)
            {
                window.Clear();
            }
        }
    }
}
