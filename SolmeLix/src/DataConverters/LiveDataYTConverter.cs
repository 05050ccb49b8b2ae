/*
 * Turns live frame batches from a pipeline into time-value series per channel and lists of event
 * times, raising DataReady and EventDataReady once per batch. When a collection starts, the class
 * builds a time converter for every transform output channel and wraps them in a fresh stream
 * context. Each data-ready batch is then parsed frame by frame against that context, using a
 * running frame index. When the collection completes, the context is discarded. SetStreamDelay
 * only affects converters built at the next collection start, and Disconnect removes the three
 * handlers the constructor attached.
 */
using SolmeLix.Events;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.DataConverters
{
    public class LiveDataYTConverter
    {
        private readonly Pipeline _pipeline;
        /// <summary>
        /// Kept so Disconnect can detach from whichever data-ready source the chosen public
        /// constructor subscribed to.
        /// </summary>
        private readonly Action<EventHandler<ComponentDataReadyEventArgs>> _unsubscribeFromDataReadyEvent;
        /// <summary>
        /// Per-collection state. It is null before the first collection start and after each
        /// completion, so data arriving then fails inside the handler's try block and is only
        /// logged.
        /// </summary>
        private CurrentStreamContext _streamContext;
        /// <summary>
        /// Read only in OnCollectionStarted, where it shifts the grids of fixed-rate channels.
        /// </summary>
        private int _numberOfSkippedFrames;
        /// <summary>
        /// Running frame index across all batches of one collection. Each parsed frame takes the
        /// current value and increments it, so the third frame overall gets index 2 and starts
        /// 0.027 s in, before the start trigger is subtracted.
        /// </summary>
        private int _totalNumConcatenatedFrames;

        public event EventHandler<YTDataReadyEventArgs> DataReady;
        public event EventHandler<TEventDataReadyEventArgs> EventDataReady;

        /// <summary>
        /// Receives data batches from the pipeline's own CollectionDataReady event.
        /// </summary>
        public LiveDataYTConverter(Pipeline pipeline) :
            this(pipeline,
                handler => pipeline.CollectionDataReady += handler,
                handler => pipeline.CollectionDataReady -= handler)
        { }

        /// <summary>
        /// Receives data batches from another source, while collection start and completion still
        /// come from the pipeline.
        /// </summary>
        public LiveDataYTConverter(Pipeline pipeline, ICustomDataReadySource customDataReadySource) :
            this(pipeline,
                handler => customDataReadySource.CollectionDataReady += handler,
                handler => customDataReadySource.CollectionDataReady -= handler)
        { }

        /// <summary>
        /// Attaches all three handlers and then clears the context, so nothing is parsed until a
        /// collection starts.
        /// </summary>
        private LiveDataYTConverter(
            Pipeline pipeline,
            Action<EventHandler<ComponentDataReadyEventArgs>> subscribeToDataReadyEvent,
            Action<EventHandler<ComponentDataReadyEventArgs>> unsubscribeFromDataReadyEvent)
        {
            _pipeline = pipeline;
            _unsubscribeFromDataReadyEvent = unsubscribeFromDataReadyEvent;
            _pipeline.CollectionStarted += OnCollectionStarted;
            subscribeToDataReadyEvent(OnCollectionDataReady);
            _pipeline.CollectionComplete += OnCollectionComplete;
            Reset();
        }

        /// <summary>
        /// Must be called before a collection starts to take effect, because converters are created
        /// at that point.
        /// </summary>
        public void SetStreamDelay(int numberOfSkippedFrames)
        {
            _numberOfSkippedFrames = numberOfSkippedFrames;
        }

        public void Disconnect()
        {
            _pipeline.CollectionStarted -= OnCollectionStarted;
            _unsubscribeFromDataReadyEvent(OnCollectionDataReady);
            _pipeline.CollectionComplete -= OnCollectionComplete;
        }

        private void OnCollectionStarted(object sender, CollectionStartedEvent e)
        {
            _totalNumConcatenatedFrames = 0;
            // Channel ids must be unique across all transforms, since Dictionary.Add throws on a
            // duplicate. Only transform output channels get converters, so data with any other id
            // is skipped by YTDataConverter.Parse.
            var channelInfo = new Dictionary<Guid, Models.ChannelYTConverterBase>();
            foreach (var transform in _pipeline.TransformManager.TransformList)
                foreach (var chan in transform.OutputChannels)
                    channelInfo.Add(chan.Id, GetChannelYTConverter(chan, _numberOfSkippedFrames));
            // Concatenation length 1 means each frame index stands for one 0.0135 s frame.
            _streamContext = new CurrentStreamContext(new YTDataConverter(channelInfo, 1));
        }

        private void OnCollectionDataReady(object sender, ComponentDataReadyEventArgs e)
        {
            try
            {
                FrameData[] frameData = e.Data;
                // An empty batch is rejected, and through the catch below it is only logged.
                if (frameData.Length == 0)
                {
                    throw new ArgumentException($"{nameof(frameData)} cannot be empty", nameof(frameData));
                }

                // Only the first frame of the first batch in a collection sets the start trigger,
                // because YTDataConverter allows it to be set once. If that frame is not a start
                // frame, the trigger offset is 0.
                if (!_streamContext.HasProcessedFirstFrame)
                {
                    ushort initialOffset = frameData[0].IsStartFrame ? frameData[0].StartTriggerOffset : (ushort)0;
                    _streamContext.DataConverter.SetStartTriggerTime(initialOffset);
                    _streamContext.HasProcessedFirstFrame = true;
                }

                Dictionary<Guid, List<(double time, double value) >>[] parsedFrames = new Dictionary<Guid, List<(double time, double value)>>[frameData.Length];
                List<double>[] parsedEvents = new List<double>[frameData.Length];

                for (int f = 0; f < frameData.Length; f++)
                {
                    FrameData currentFrameData = frameData[f];
                    // The stop time must be set before this frame is parsed so that Parse can mark
                    // later samples. A second stop frame in the same collection makes
                    // SetStopTriggerTime throw, which ends the batch in the catch.
                    if (currentFrameData.IsStopFrame)
                    {
                        _streamContext.DataConverter.SetStopTriggerTime(currentFrameData.StopTriggerOffset);
                    }
                    // isLastFrame is true only for a stop frame, and that is what enables trimming
                    // of samples after the stop time.
                    YTData ytData = _streamContext.DataConverter.Parse(ConvertToChannelFrameData(currentFrameData), currentFrameData.EventMarkers, _totalNumConcatenatedFrames++, currentFrameData.IsStopFrame);
                    parsedFrames[f] = ytData.ParsedData;
                    parsedEvents[f] = ytData.ParsedEvents;
                }
                // Both arrays run parallel to the input batch: entry f belongs to frameData[f].
                DataReady?.Invoke(this, new YTDataReadyEventArgs(parsedFrames));
                EventDataReady?.Invoke(this, new TEventDataReadyEventArgs(parsedEvents));
            }
            catch (Exception exc)
            {
                // Any failure is logged together with the batch's frame numbers, and no events are
                // raised for that batch. Frames parsed before the failure have still advanced the
                // running index.
                Utils.ApiTrace.Message($"{typeof(LiveDataYTConverter).Name}: Could not calculate time values for frames {string.Join(", ", e.Data.Select(f => f.FrameNumber))}\r\n{exc}");
            }
        }

        private void OnCollectionComplete(object sender, CollectionCompleteEvent e)
        {
            Reset();
        }

        private void Reset()
        {
            _streamContext = null;
        }

        /// <summary>
        /// Lazily flattens one frame. Sensor channels carry their sensor's frame offset and dropped
        /// flag, while transform channels use offset 0 and are never marked dropped.
        /// </summary>
        private IEnumerable<Models.ChannelFrameData> ConvertToChannelFrameData(FrameData frame)
        {
            foreach (var sensorData in frame.SensorData)
            {
                foreach (var channelData in sensorData.ChannelData)
                {
                    yield return new Models.ChannelFrameData(channelData.Id, sensorData.FrameOffset, channelData.Data, sensorData.IsDroppedPacket);
                }
            }

            foreach (var transformData in frame.TransformData)
            {
                yield return new Models.ChannelFrameData(transformData.Id, 0, transformData.Data, false);
            }
        }

        /// <summary>
        /// Picks the time converter according to the channel timing. An unknown timing throws
        /// NotImplementedException, which propagates out of OnCollectionStarted.
        /// </summary>
        private static Models.ChannelYTConverterBase GetChannelYTConverter(Channels.Channel chan, int numberOfSkippedFrames)
        {
            switch (chan.ChannelTiming)
            {
                // Fixed-timed channels with a known samples-per-frame get fixed spacing; -1 means
                // the count varies, so times are fitted to the frame instead.
                case Utils.ChannelTiming.Fixed:
                    {
                        double t0Offset = GetT0Offset(chan);
                        // Example: a SampleRate of 1000 gives a 0.001 s period.
                        double samplingPeriod = 1D / chan.SampleRate;
                        if (chan.SamplesPerFrame != -1)
                        {
                            return new Models.FixedSamplingChannelYTConverter(samplingPeriod, t0Offset, numberOfSkippedFrames);
                        }
                        else
                        {
                            return new Models.UnalignedChannelYTConverter(samplingPeriod);
                        }
                    }

                case Utils.ChannelTiming.Variable:
                    {
                        return new Models.VariableSamplingChannelYTConverter();
                    }

                default:
                    {
                        throw new NotImplementedException($"Could not get channel YT converter for the channel {chan.Name}. Unknown {nameof(Utils.ChannelTiming)} value: \"{chan.ChannelTiming}\"");
                    }
            }
        }

        /// <summary>
        /// Only transform channels supply a start offset (their InitialOffset); every other channel
        /// starts at 0.
        /// </summary>
        private static double GetT0Offset(Channels.Channel chan)
        {
            if (chan is Channels.Transform.ChannelTransform asChannelTransform)
            {
                return asChannelTransform.InitialOffset;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Holds the converter for one collection and records whether its start trigger has been
        /// set yet.
        /// </summary>
        private class CurrentStreamContext
        {
            public CurrentStreamContext(YTDataConverter dataConverter)
            {
                DataConverter = dataConverter;
            }

            public bool HasProcessedFirstFrame { get; set; } = false;
            public YTDataConverter DataConverter { get; }
        }
    }
}
