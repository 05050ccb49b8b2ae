/*
 * Runs the threshold base in on/off mode and produces one time-series output channel per input
 * channel. Both constructors set every direction to Both and turn on OnOffThresholding.
 * ConfigureTransform builds the outputs once, maps each to its single source input, and later
 * calls change nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Utils;
using SolmeLix.Exceptions;

namespace SolmeLix.Transforms
{
    public class TransformOnOffThreshold : TransformThreshold
    {
        public TransformOnOffThreshold(double threshold = 0.0, double timeDebounceDelay = 0.0) : base(threshold, timeDebounceDelay, ThresholdDirection.Both)
        {
            Name = "OnOff_Threshold";
            Type = TransformType.TimeSeries;
            OnOffThresholding = true;
        }

        public TransformOnOffThreshold(Dictionary<int, double> thresholds, Dictionary<int, double> timeDebounces)
             : base(thresholds, timeDebounces, null)
        {
            Name = "OnOff_Threshold";
            Type = TransformType.TimeSeries;
            // The base gets null directions, so one Both entry is added for each key in
            // thresholds; keys found only in timeDebounces get none.
            _directions = new Dictionary<int, ThresholdDirection>();
            foreach (var channeldir in thresholds.Keys)
            {
                _directions.Add(channeldir, ThresholdDirection.Both);
            }
            OnOffThresholding = true;
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // Output ids are taken from outputGUIDs only when counts match; e.g. 3 inputs with 2
            // ids gives all three outputs new ids.
            var isDefaultMode = transformInputChans.Count == outputGUIDs.Count;
            // The Initialized guard makes repeated calls no-ops, so channels and parent-map
            // entries are never added twice.
            if (!Initialized)
            {
                AddThresholdInputChannels(transformInputChans, outputGUIDs);
                for (var i = 0; i < transformInputChans.Count; i++)
                {
                    var newChan = new ChannelTransform(transformInputChans[i], Name, Units.UNKNOWN) { Id = isDefaultMode ? outputGUIDs[i] : Guid.NewGuid() };
                    AddOChan(newChan);
                    ChannelParentMap.Add(OutputChannels.Last().Id, new[] { transformInputChans[i].Id });
                }
                SetOutputChannelCounts(transformInputChans.Count);
                Initialized = true;
            }
        }
    }
}
