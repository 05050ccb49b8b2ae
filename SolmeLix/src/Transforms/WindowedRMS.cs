using System;
using System.Collections.Generic;
using Signals;
using Signals.Utilities;
using SolmeLix.Channels;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Moving RMS over the last WindowSeconds of each input channel, one value per input sample.
    /// </summary>
    public class WindowedRMS : Windowed
    {
        private const double WindowSeconds = 0.1;

        public WindowedRMS()
        {
            Name = "Windowed_RMS";
        }

        public override void ConfigureTransform(List<Channel> inputs, List<Guid> outputIds)
        {
            if (!Initialized)
            {
                for (int i = 0; i < inputs.Count; i++)
                {
                    // At least one sample, e.g. 2000 Hz gives a window of 200 samples.
                    WindowSettings[i] = new WindowSettings(Math.Max(1, (int)(inputs[i].SampleRate * WindowSeconds)));
                    MovingWindows[i] = new MovingRMS(WindowSettings[i]);
                }
            }
            base.ConfigureTransform(inputs, outputIds);
        }
    }
}
