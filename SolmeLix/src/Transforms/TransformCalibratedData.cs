/*
 * Transform that passes each input sample through a calibration function into a paired output
 * channel carrying a fixed output unit. Configuration builds one output per input as the base
 * class does but sets that unit on each output. ProcessData then fills the outputs by position.
 */
using SolmeLix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    public class TransformCalibratedData : Transform
    {
        private readonly Utils.Functions.IFunction _calibrationFunction;
        private readonly Units _outputUnit;

        public TransformCalibratedData(Utils.Functions.IFunction calibrationFunction, Units outputUnit)
            : this(calibrationFunction, outputUnit, "Calibrated")
        {
        }

        public TransformCalibratedData(Utils.Functions.IFunction calibrationFunction, Units outputUnit, string name)
        {
            _calibrationFunction = calibrationFunction;
            _outputUnit = outputUnit;
            this.Name = name;
        }

        public override void ConfigureTransform(List<Channels.Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            var guidsUsed = transformInputChans.Count == outputGUIDs.Count;
            if (!this.Initialized)
            {
                for (int i = 0; i < transformInputChans.Count; i++)
                {
                    // Each new output gets _outputUnit in place of the input's unit copied by
                    // AddInputOutputPair.
                    AddInputOutputPair(transformInputChans[i], guidsUsed ? outputGUIDs[i] : Guid.NewGuid()).Unit = _outputUnit;
                }
                SetOutputChannelCounts(transformInputChans.Count);
                SetInputChannelCounts(transformInputChans.Count);
                Initialized = true;
            }
        }

        public override bool VerifyChanConfiguration()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // Sample rates must match exactly; any difference throws instead of returning
                // false.
                if (Math.Abs(InputChannels[i].NativeSampleRate - OutputChannels[i].NativeSampleRate) != 0)
                {
                    throw new Exceptions.TransformChainException($"Input channel {i} and Output channel {i} sample rates do not match.");
                }
            }

            return true;
        }

        public override void ProcessData()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                // Outputs are paired with inputs by list position, so input i writes only to
                // output i.
                var samples = InputChannels[i].Samples;
                for (int x = 0; x < samples.Count; x++)
                {

                    // Live data keeps the input's lost-frame and triggered flags for each sample;
                    // static data marks every sample as not lost and triggered.
                    if (!Static)
                    {
                        OutputChannels[i].AddSample(_calibrationFunction.CalculateY(samples[x]),
                            InputChannels[i].LostFrameFlag[x], InputChannels[i].TriggeredSampleFlags[x]);
                    }
                    else
                    {
                        OutputChannels[i].AddSample(_calibrationFunction.CalculateY(samples[x]), false, true);
                    }

                }
            }
        }
    }
}
