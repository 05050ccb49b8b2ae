using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Channels.Trigno;
using SolmeLix.Utils;
using SolmeLix.Exceptions;

namespace SolmeLix.Transforms
{
    // Multi channel threshold: each input channel is tested against its threshold.
    // An event is generated on the single output channel when all channels have crossed their threshold
    // in the current search direction. The search direction is then switched.
    public class TransformMultiChannelThreshold : TransformThreshold
    {
        /// <summary>
        /// One threshold crossing on one input channel; State is true when the channel went above.
        /// </summary>
        private struct ChannelStateMap
        {
            public Guid ChannelId;
            public double Time;
            public bool State;
        }

        // One threshold "direction" for each child channel
        public Dictionary<int, ThresholdDirection> MultiThresholdDirections
        {
            get
            {
                return _multidirections;
            }
            set
            {
                _multidirections = value;
            }
        }

        /// <summary>
        /// Starts at Both so the first all-above or not-all-above change fires; after that it
        /// alternates between Above and Below.
        /// </summary>
        internal ThresholdDirection MultiChannelSearchDirection = ThresholdDirection.Both;

        public TransformMultiChannelThreshold(double threshold, double timeDebounceDelay, ThresholdDirection thresholdDirection)
            : base(threshold, timeDebounceDelay, ThresholdDirection.Both)
        {
            Name = "MultiChannel_Threshold";
            MultiDirection = thresholdDirection;
        }

        /// <summary>
        /// Constructor for the Threshold transform where each channel exceeding the threshold
        /// fires the 'events' event. Once the threshold is exceed on a channel, the transform
        /// will search in the opposite direction for the threshold to drop below the threshold
        /// on each channel to fire the "endEvent" event.
        /// </summary>
        /// <param name="thresholds">"dictionary indicating the threshold each channel will be tested for eg: Dictionary<0,0.0d>, default values of 0.5 calibrated with gestures/></param>
        /// <param name="timeDebounces">dictionary indicating the time delay of the "events" event associated with the threshold</param>
        /// <param name="thresholdDirection"></param>
        public TransformMultiChannelThreshold(Dictionary<int, double> thresholds, Dictionary<int, double> timeDebounces, Dictionary<int, ThresholdDirection> thresholdDirection)
            : base(thresholds, timeDebounces, null)
        {
            Name = "MultiChannel_Threshold";
            _directions = new Dictionary<int, ThresholdDirection>();
            foreach (var channeldir in thresholds.Keys)
            {
                // Every channel is searched in both directions so each crossing updates its state;
                // the per-channel directions apply only to the combined event.
                _directions.Add(channeldir, ThresholdDirection.Both);
            }
            _multidirections = thresholdDirection;
        }

        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // With exactly one GUID given, the output uses it; otherwise it gets a new id.
            var isDefaultMode = outputGUIDs.Count == 1;

            if (!Initialized)
            {
                AddThresholdInputChannels(transformInputChans, outputGUIDs);
                var newChan = new ChannelEventMarker(Name ?? "", MarkerSource.TRANSFORM, MarkerType.NONE) { Id = isDefaultMode ? outputGUIDs[0] : Guid.NewGuid() };
                AddOChan(newChan);
                // The single output is mapped to all input channels as its parents.
                ChannelParentMap.Add(OutputChannels.Last().Id, transformInputChans.Select(c => c.Id).ToArray());
                SetOutputChannelCounts(1);
                Initialized = true;
            }
        }

        public override bool VerifyChanConfiguration()
        {
            bool valid = base.VerifyChanConfiguration();
            // Rejects Both only after the base check passes; a base failure makes it return
            // false.
            if (valid && _multidirections.ContainsValue(ThresholdDirection.Both))
            {
                throw new TransformChainException("Threshold direction for multi channel threshold cannot be Both.");
            }
            return valid;
        }

        public override void ProcessData()
        {
            ProcessThresholds();
            if (_bufferInputChannels.SelectMany(x => x.Value.Events).Any())
            {
                // All channels' crossings merged and sorted by time, so the combined state changes
                // in time order.
                var events = _bufferInputChannels.SelectMany(x => x.Value.Events.Select(e => new ChannelStateMap
                {
                    Time = e.Time,
                    State = e.Direction,
                    ChannelId = x.Key
                })).OrderBy(e => e.Time).ToList();

                // The combined state is true only while every channel is above its threshold.
                var overallState = _bufferInputChannels.Values.All(x => x.FinalState);
                int i = 0;

                while (i < events.Count)
                {
                    var time = events[i].Time; // Get global time of all channels meeting threshold
                    var lastState = overallState;
                    // Crossings at the same time are applied together, so channels crossing at
                    // once make one change and one event.
                    while (i < events.Count && events[i].Time == time)
                    {
                        var eventItem = events[i];
                        _bufferInputChannels[eventItem.ChannelId].FinalState = eventItem.State; // Track "state" of each channel going through transform, main thing we need it for is to not "start" multiple events by repeated events having high probability of happenign close together
                        i++;
                    }
                    overallState = _bufferInputChannels.Values.All(x => x.FinalState);
                    switch (MultiChannelSearchDirection)
                    {
                        case ThresholdDirection.Above:
                            // Fires on the change to all above; for example three channels with
                            // the last one rising at 1.2 fire once at 1.2.
                            if (!lastState && overallState) //all channels are above threshold now
                            {
                                OutputChannels[0].AddSample(time, false, true);
                                MultiChannelSearchDirection = ThresholdDirection.Below;
                            }
                            break;
                        case ThresholdDirection.Below:
                            if (lastState && !overallState) //not all channels are above threshold now
                            {
                                OutputChannels[0].AddSample(time, false, true);
                                MultiChannelSearchDirection = ThresholdDirection.Above;
                            }
                            break;
                        case ThresholdDirection.Both:
                            if (!lastState && overallState) //all channels are above threshold now
                            {
                                OutputChannels[0].AddSample(time, false, true);
                                MultiChannelSearchDirection = ThresholdDirection.Below;
                            }
                            else if (lastState && !overallState) //not all channels are above threshold now
                            {
                                OutputChannels[0].AddSample(time, false, true);
                                MultiChannelSearchDirection = ThresholdDirection.Above;
                            }
                            break;
                    }
                }
                //assign the final states to the beginning of the next frame/buffer 
                foreach (var kv in _bufferInputChannels)
                {
                    if (kv.Value.Events.Count() > 0)
                        kv.Value.FinalState = kv.Value.Events.Last().Direction;
                }
            }
        }
    }

}
