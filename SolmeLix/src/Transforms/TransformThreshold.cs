/*
 * Detects threshold crossings on each input channel and reports them either as event times or, in
 * on/off mode, as a 0/1 level per sample. Per-channel settings (thresholds, debounce delays in
 * samples and directions) live in dictionaries keyed by input index. Entries that are missing are
 * filled from the scalar defaults when inputs are added. Running state lives in ThresholdBuffer
 * objects keyed by input channel id, so debounce progress and the current side of the threshold
 * carry over between calls until ClearBufferedData drops them. ProcessData runs ProcessThresholds
 * to record crossings, then writes the event times to the event-marker outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Exceptions;
using SolmeLix.Channels.Transform;
using SolmeLix.Channels;
using SolmeLix.Channels.Trigno;
using SolmeLix.Utils;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class TransformThreshold : Transform
    {
        /// <summary>
        /// 
        /// </summary>
        public enum ThresholdDirection
        {
            /// <summary>
            /// 
            /// </summary>
            Above,
            /// <summary>
            /// 
            /// </summary>
            Below,
            /// <summary>
            /// 
            /// </summary>
            Both
        };

        /// <summary>
        /// Threshold, TimeDebounce, Direction and MultiDirection are defaults.
        /// AddThresholdInputChannels copies them into the per-index dictionaries, but only for
        /// indices that have no entry yet.
        /// </summary>
        internal double Threshold;
        /// <summary>
        /// Multiplied by each channel's sample rate to get a debounce length in samples, e.g. 0.05
        /// at 2000 gives 100.
        /// </summary>
        internal double TimeDebounce;
        internal ThresholdDirection Direction;
        /// <summary>
        /// The multidirection values set EventPoint.Direction and FinalState, whereas the direction
        /// values decide which crossings create events.
        /// </summary>
        internal ThresholdDirection MultiDirection;
        /// <summary>
        /// CalculateOffset adds this to each event time, or subtracts it when a Both event ends.
        /// </summary>
        internal double Offset;
        /// <summary>
        /// When true, ProcessThresholds writes one 0/1 sample per non-lost input sample and
        /// ProcessData writes no event times.
        /// </summary>
        internal bool OnOffThresholding;
        /// <summary>
        /// The maximum number of events per channel per call; 0 means no limit.
        /// </summary>
        internal int EventCount;

        /// <summary>
        /// 
        /// </summary>
        public Dictionary<int, double> Thresholds { get { return _thresholds; } set { _thresholds = value; } }
        /// <summary>
        /// 
        /// </summary>
        internal Dictionary<int, double> _thresholds = new Dictionary<int, double>();

        /// <summary>
        /// 
        /// </summary>
        internal Dictionary<int, double> _timeDebounceDelays = new Dictionary<int, double>();

        /// <summary>
        /// 
        /// </summary>
        public Dictionary<int, uint> SamplesDebounceDelays { get { return _samplesDebounceDelays; } set { _samplesDebounceDelays = value; } }
        /// <summary>
        /// 
        /// </summary>
        internal Dictionary<int, uint> _samplesDebounceDelays = new Dictionary<int, uint>();

        /// <summary>
        /// 
        /// </summary>
        public Dictionary<int, ThresholdDirection> ThresholdDirections { get { return _directions; } set { _directions = value; } }
        /// <summary>
        /// 
        /// </summary>
        internal Dictionary<int, ThresholdDirection> _directions = new Dictionary<int, ThresholdDirection>();
        internal Dictionary<int, ThresholdDirection> _multidirections = new Dictionary<int, ThresholdDirection>();
        /// <summary>
        /// Running state per input channel id, created on first processing, whereas the settings
        /// dictionaries are keyed by input index.
        /// </summary>
        internal Dictionary<Guid, ThresholdBuffer> _bufferInputChannels = new Dictionary<Guid, ThresholdBuffer>();

        /// <summary>
        /// A ThresholdBuffer holds information about thresholding state needing to be preserved
        /// </summary>
        public class ThresholdBuffer
        {
            /// <summary>
            /// How many passes have been made to debounce the signal
            /// </summary>
            public int NumberofDebouncePasses { get; set; }
            /// <summary>
            /// Which direction to search for threshold crossings
            /// </summary>
            public ThresholdDirection SearchDirection { get; set; }
            /// <summary>
            /// A list of all events found this iteration
            /// </summary>
            public List<EventPoint> Events = new List<EventPoint>();
            /// <summary>
            /// Represents what the ThresholdTransform found to be the ending state.
            /// ie if the result was to notify if something went above or below
            /// </summary>
            public bool FinalState { get; set; }
            /// <summary>
            /// Represents the final state of the signal if the signal was a ramp above and below the threshold
            /// This will either be 0 or 1
            /// </summary>
            public int OnOffValue { get; set; }
        }

        /// <summary>
        /// 
        /// </summary>
        public class EventPoint
        {
            /// <summary>
            /// 
            /// </summary>
            public double Time;
            /// <summary>
            /// 
            /// </summary>
            public bool Direction;
            /// <summary>
            /// 
            /// </summary>
            /// <param name="time"></param>
            /// <param name="direction"></param>
            public EventPoint(double time, bool direction)
            {
                // Time comes from CalculateOffset. Direction is true when the crossing matches the
                // channel's multidirection (a rise under Above, a fall under Below), so under Both
                // it is false for both edges.
                Time = time;
                Direction = direction;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="timeDebounceDelay"></param>
        /// <param name="direction"></param>
        /// <param name="offset"></param>
        /// <param name="eventCount"></param>
        public TransformThreshold(double threshold = 0, double timeDebounceDelay = 0, ThresholdDirection direction = ThresholdDirection.Above, double offset = 0, int eventCount = 0)
        {
            Name = "Threshold";
            Type = TransformType.Event;
            Threshold = threshold;
            TimeDebounce = timeDebounceDelay;
            Direction = direction;
            MultiDirection = direction;
            Offset = offset;
            EventCount = eventCount;
        }

        /// <summary>
        /// This alternate initilizer sets the threshold and debounce delay parameters using the dictionaries below.
        /// </summary>
        /// <param name="thresholds"> A Dictionary with pairs of [channelId, thresholdValue (double)]</param>
        /// <param name="timeDebounces"> A Dictionary with pairs of [channelId, debounceDelay (double)]</param>
        /// <param name="directions"> A Dictionary with pairs of [channelId, ThresholdTransform.ThresholdDirection.(Above|Below|Both)]</param>
        /// <param name="offset"></param>
        /// <param name="eventCount"></param>
        public TransformThreshold(Dictionary<int, double> thresholds, Dictionary<int, double> timeDebounces, Dictionary<int, ThresholdDirection> directions, double offset = 0, int eventCount = 0)
        {
            Name = "Threshold";
            Type = TransformType.Event;
            // The caller's dictionaries are kept by reference, so later changes made by the caller
            // or by AddThresholdInputChannels are visible on both sides.
            _thresholds = thresholds;
            _timeDebounceDelays = timeDebounces;
            _directions = directions;
            // _directions and _multidirections now refer to one dictionary, so an entry added to
            // one shows up in the other.
            _multidirections = directions;
            Offset = offset;
            EventCount = eventCount;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="threshold"></param>
        /// <exception cref="ArgumentException"></exception>
        public void UpdateThresholdForChannel(int channel, double threshold)
        {
            // Only indices already present can be updated, meaning after configuration or from a
            // constructor dictionary; the new value is read from the next sample processed.
            if (!_thresholds.ContainsKey(channel))
            {
                throw new ArgumentException("Invalid channel Id provided", nameof(channel));
            }

            _thresholds[channel] = threshold;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="delay"></param>
        /// <exception cref="ArgumentException"></exception>
        public void UpdateSampleDebounceDelayForChannel(int channel, uint delay)
        {
            // The new delay applies from the next sample compared, while any debounce count
            // already in progress is kept.
            if (!_samplesDebounceDelays.ContainsKey(channel))
            {
                throw new ArgumentException("Invalid channel Id provided", nameof(channel));
            }

            _samplesDebounceDelays[channel] = delay;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="transformInputChans"></param>
        /// <param name="outputGUIDs"></param>
        /// <exception cref="TransformChainException"></exception>
        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // Custom ids need one per input; otherwise each marker gets a new id.
            bool custom = (transformInputChans.Count == outputGUIDs.Count);
            int numInputChans = transformInputChans.Count;
            if (!Initialized)
            {
                // Per-index settings are filled and inputs registered before the outputs are
                // added, so index i in each list refers to the same channel.
                AddThresholdInputChannels(transformInputChans, outputGUIDs);
                for (int i = 0; i < numInputChans; i++)
                {
                    // One event-marker output per input, named after the input plus "_Threshold".
                    AddOChan(new ChannelEventMarker(transformInputChans[i].Name + "_" + Name,
                                                MarkerSource.TRANSFORM,
                                                MarkerType.NONE)
                    { Id = (custom) ? outputGUIDs[i] : Guid.NewGuid() });

                    // OutputChannels.Last() is the marker just added, and it is mapped to its
                    // single input.
                    ChannelParentMap.Add(OutputChannels.Last().Id, new Guid[] { transformInputChans[i].Id });
                }

                SetOutputChannelCounts(numInputChans);
                Initialized = true;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="transformInputChans"></param>
        /// <param name="outputGUIDs"></param>
        /// <exception cref="TransformChainException"></exception>
        internal void AddThresholdInputChannels(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            int numInputChans = transformInputChans.Count;

            if (!Initialized)
            {
                for (int i = 0; i < numInputChans; i++)
                {
                    // Entries already supplied, e.g. through the dictionary constructor, are kept;
                    // only missing entries take the defaults.
                    if (!_thresholds.ContainsKey(i))
                    {
                        _thresholds.Add(i, Threshold);
                    }
                    if (!_samplesDebounceDelays.ContainsKey(i))
                    {
                        // Per-channel times are used only when there is exactly one per input;
                        // otherwise every missing entry takes TimeDebounce. Times become sample
                        // counts by multiplying by the sample rate and truncating, e.g. 0.0125 at
                        // 1000 gives 12.
                        if (_timeDebounceDelays.Count == numInputChans)
                        {
                            _samplesDebounceDelays.Add(i, (uint)(_timeDebounceDelays[i] * transformInputChans[i].SampleRate));
                        }
                        else
                        {
                            _samplesDebounceDelays.Add(i, (uint)(TimeDebounce * transformInputChans[i].SampleRate));
                        }
                    }
                    if (!_directions.ContainsKey(i))
                    {
                        _directions.Add(i, Direction);
                    }
                    if (!_multidirections.ContainsKey(i))
                    {
                        _multidirections.Add(i, MultiDirection);
                    }

                    AddIChan(transformInputChans[i]);
                }

                SetInputChannelCounts(numInputChans);
            }

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        /// <exception cref="TransformChainException"></exception>
        public override bool VerifyChanConfiguration()
        {
            // Only the thresholds and debounce delays are compared with the input count.
            if (mNumInputChans != _thresholds.Count)
            {
                throw new TransformChainException($"Number input channels {mNumInputChans} not equal to Thresholds {_thresholds.Count}");
            }

            if (mNumInputChans != _samplesDebounceDelays.Count)
            {
                throw new TransformChainException($"Number input channels {mNumInputChans} not equal to Debounce Delays {_samplesDebounceDelays.Count}");
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        public override void ProcessData()
        {
            // This call's events are collected first, so the outputs receive only the event times
            // found in this block.
            ProcessThresholds();

            // Add output samples for the Channels, if not for OnOffThresholding
            if (!OnOffThresholding)
            {
                for (int i = 0; i < InputChannels.Count; i++)
                {
                    // Each marker channel gets the times of this call's events for its input, in
                    // the order they were detected.
                    OutputChannels[i].AddSamples(_bufferInputChannels[InputChannels[i].Id].Events.Select(x => x.Time));
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        internal void ProcessThresholds()
        {
            for (int i = 0; i < InputChannels.Count; i++)
            {
                Guid inputChanId = InputChannels[i].Id;
                // A new buffer starts with its debounce count already at the delay, so detection
                // is active from the first sample. It also starts with search Both, so the first
                // checked sample sets the starting side without producing an event.
                if (!_bufferInputChannels.ContainsKey(inputChanId))
                {
                    _bufferInputChannels.Add(InputChannels[i].Id, new ThresholdBuffer() { NumberofDebouncePasses = (int)SamplesDebounceDelays[i], SearchDirection = ThresholdDirection.Both });
                }

                // Events holds only this call's crossings, so EventCount and the Both end-of-event
                // check apply per block.
                _bufferInputChannels[inputChanId].Events = new List<EventPoint>();

                for (int samplesIdx = 0; samplesIdx < InputChannels[i].Samples.Count; samplesIdx++)
                {
                    // Scanning of this channel stops once EventCount events are found; the
                    // remaining samples in the block, including their on/off output, are skipped.
                    if (EventCount != 0 && EventCount == _bufferInputChannels[inputChanId].Events.Count)
                    {
                        break;
                    }
                    // Lost frames are skipped entirely: they neither advance the debounce count
                    // nor add an on/off sample.
                    if (!InputChannels[i].LostFrameFlag[samplesIdx])
                    {
                        // After an event the count resets to 0. With a delay of 3, an event at
                        // sample 10 leaves samples 11 to 13 unchecked, and sample 14 is the next
                        // one compared.
                        if (_bufferInputChannels[inputChanId].NumberofDebouncePasses < SamplesDebounceDelays[i])
                        {
                            _bufferInputChannels[inputChanId].NumberofDebouncePasses++;
                        }
                        else
                        {
                            // Under Both, an odd number of events so far means the next event ends
                            // an event, so its offset is subtracted.
                            bool nextPointReverses = (_directions[i] == ThresholdDirection.Both && _bufferInputChannels[inputChanId].Events.Count > 0 && _bufferInputChannels[inputChanId].Events.Count % 2 == 1);
                            switch (_bufferInputChannels[inputChanId].SearchDirection)
                            {
                                // A rise counts only when a sample is strictly above the
                                // threshold. Trace with threshold 1.0, Above, no debounce and
                                // samples 0.5, 1.2, 1.5, 0.8, 1.1: 0.5 sets search Above, 1.2
                                // fires an event, 1.5 changes nothing, 0.8 flips the search back
                                // without an event, and 1.1 fires again.
                                case ThresholdDirection.Above:
                                    //Look for the signal passing the threshold in the upper direction
                                    if (InputChannels[i].Samples[samplesIdx] > _thresholds[i])
                                    {
                                        // A Below-only channel still flips its search on a rise,
                                        // so it keeps track of its side without recording the rise
                                        // or resetting debounce.
                                        if (_directions[i] != ThresholdDirection.Below)
                                        {
                                            _bufferInputChannels[inputChanId].OnOffValue = 1;
                                            _bufferInputChannels[inputChanId].Events.Add(new EventPoint(CalculateOffset(i, samplesIdx, nextPointReverses), _multidirections[i] == ThresholdDirection.Above));
                                            _bufferInputChannels[inputChanId].NumberofDebouncePasses = 0;
                                        }
                                        _bufferInputChannels[inputChanId].SearchDirection = ThresholdDirection.Below; //flip the search
                                    }
                                    break;


                                // Mirror of Above: a sample strictly below the threshold is a
                                // fall, and Above-only channels flip their search without
                                // recording an event.
                                case ThresholdDirection.Below:
                                    if (InputChannels[i].Samples[samplesIdx] < _thresholds[i])
                                    {
                                        if (_directions[i] != ThresholdDirection.Above)
                                        {
                                            _bufferInputChannels[inputChanId].OnOffValue = 0;
                                            _bufferInputChannels[inputChanId].Events.Add(new EventPoint(CalculateOffset(i, samplesIdx, nextPointReverses), _multidirections[i] == ThresholdDirection.Below));
                                            _bufferInputChannels[inputChanId].NumberofDebouncePasses = 0;
                                        }
                                        _bufferInputChannels[inputChanId].SearchDirection = ThresholdDirection.Above;
                                    }
                                    break;


                                // Initial state: this only sets which side the signal is on and
                                // the on/off level, and records no event. A value equal to the
                                // threshold counts as above, and a NaN sample matches neither
                                // test, leaving the search at Both.
                                case ThresholdDirection.Both:
                                    if (InputChannels[i].Samples[samplesIdx] < _thresholds[i])
                                    {
                                        _bufferInputChannels[inputChanId].SearchDirection = ThresholdDirection.Above;
                                        _bufferInputChannels[inputChanId].FinalState = _multidirections[i] == ThresholdDirection.Below;
                                        _bufferInputChannels[inputChanId].OnOffValue = 0;
                                    }
                                    else if (InputChannels[i].Samples[samplesIdx] >= _thresholds[i]) //Note that it can be at threshold!
                                    {
                                        _bufferInputChannels[inputChanId].SearchDirection = ThresholdDirection.Below;
                                        _bufferInputChannels[inputChanId].FinalState = _multidirections[i] == ThresholdDirection.Above;
                                        _bufferInputChannels[inputChanId].OnOffValue = 1;
                                    }

                                    break;
                            }
                        }


                        // Add a sample if OnOffThresholding
                        if (OnOffThresholding)
                        {
                            // The level is written for every non-lost sample, including during
                            // debounce, and repeats the last state.
                            OutputChannels[i].AddSample(_bufferInputChannels[inputChanId].OnOffValue, false, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="index"></param>
        /// <param name="reverseOffset"></param>
        /// <returns></returns>
        internal double CalculateOffset(int channelId, int index, bool reverseOffset = false)
        {
            // channelId is the index into InputChannels. Times are measured from the start of the
            // block and clamped between 0 and the end of the block.
            double lowerBound = 0;
            double upperBound = 0;
            double sampleTime = 0;
            // With fixed timing, time = index / SampleRate ± Offset. For example, 100 Hz, index 30
            // and Offset 0.02 give 0.32, or 0.28 when reversed, with an upper bound of count /
            // 100.
            if (InputChannels[channelId].ChannelTiming == ChannelTiming.Fixed && InputChannels[channelId].SampleRate > 0)
            {
                upperBound = (1.0 / InputChannels[channelId].SampleRate * InputChannels[channelId].Samples.Count);
                sampleTime = (1.0 / InputChannels[channelId].SampleRate * index) + (reverseOffset ? -Offset : Offset); // Negative offset works when looking for the END of an event
            }
            else
            {
                // Otherwise the samples are spread evenly from InternalSamplesOffset to
                // FrameInterval. For example, FrameInterval 0.1, an offset of 0.02 and 8 samples
                // give a step of 0.01, so index 3 maps to 0.05 and the upper bound equals
                // FrameInterval.
                double internalSampleOffsetTiming = (InputChannels[channelId].FrameInterval - InputChannels[channelId].InternalSamplesOffset) / (double)InputChannels[channelId].Samples.Count;
                upperBound = InputChannels[channelId].InternalSamplesOffset + (internalSampleOffsetTiming * InputChannels[channelId].Samples.Count);
                sampleTime = InputChannels[channelId].InternalSamplesOffset + (internalSampleOffsetTiming * index) + (reverseOffset ? -Offset : Offset);
            }


            // Clamping keeps times inside the block: a large negative Offset gives 0, and a large
            // positive one gives the end of the block.
            if (sampleTime < lowerBound)
            {
                sampleTime = lowerBound;
            }
            else if (sampleTime > upperBound)
            {
                sampleTime = upperBound;
            }

            return sampleTime;
        }

        /// <summary>
        /// 
        /// </summary>
        internal override void ClearBufferedData()
        {
            // Drops all per-channel state but keeps the settings dictionaries, so on the next call
            // each channel starts again with full debounce and search Both.
            _bufferInputChannels.Clear();
        }
    }
}
