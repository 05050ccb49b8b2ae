/*
 * Buffers incoming device frames in a sliding window keyed by frame number, then turns each block
 * of frames into transformed output for subscribers. FrameQueue owns the window. Add files each
 * frame into the slot at its frame number minus FN_Min and raises Pop once a frame far enough
 * ahead arrives. Shift slides the window forward by the frame throughput. Consumer.Start drains a
 * blocking queue into a FrameQueue; on each Pop it runs every data source and the transform
 * manager over the first throughput slots, sends the result through SendData, then calls Shift.
 * CleanUp emits what is still buffered when collection ends and raises ConsumerComplete.
 */
using MathNet.Filtering;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Mail;
using Stateless;

namespace SolmeLix
{
    /// <summary>
    /// Holds Size slots, 100 by default, where slot i holds every frame numbered FrameNumbers[i].
    /// Once the first Add seeds the numbers they stay consecutive from FN_Min, so a frame's slot is
    /// its number minus FN_Min.
    /// </summary>
    internal class FrameQueue
    {
        /// <summary>
        /// Decided once, when the queue is built, from the consumer's pipeline's active data sources.
        /// Later changes to the sources are not seen by the queue.
        /// </summary>
        private struct ConsumerActiveDatasourceFlags
        {
            /// <summary>
            /// Set when the RF source is active; Add then lets only RF frames raise Pop.
            /// </summary>
            public bool RF;
            /// <summary>
            /// Set when the link source is active; Pop then waits for a frame 20 past FN_Min
            /// instead of FT past it.
            /// </summary>
            public bool Link;
            /// <summary>
            /// When true, an RF frame can never clear dongleOnly in Add.
            /// </summary>
            public bool OnlyAnalog;

            public ConsumerActiveDatasourceFlags(bool rf, bool link, bool onlyAnalog)
            {
                RF = rf;
                Link = link;
                OnlyAnalog = onlyAnalog;
            }
        }
        /// <summary>
        /// How far Shift advances the window, and how many slots Consumer emits per pop.
        /// </summary>
        private int FT;
        /// <summary>
        /// False until the first Add, which seeds FrameNumbers with 0..Size-1.
        /// </summary>
        private bool Initialized;
        /// <summary>
        /// Raised by Add when a frame far enough past FN_Min arrives and cleared by Shift, so the
        /// consumer handles each window once.
        /// </summary>
        public bool Pop;

        /// <summary>
        /// Number of the latest RF frame passed to Add, whether or not it landed in the window.
        /// </summary>
        public UInt32 LastRFFrameAdded;

        public int Size = 100;

        /// <summary>
        /// One list per slot; frames from several components that share a frame number go into the
        /// same list.
        /// </summary>
        public List<Frames.FwFrame>[] Q;
        /// <summary>
        /// Events keyed by the frame number they belong to; Consumer looks up FN_Min + i while
        /// building slot i.
        /// </summary>
        public Dictionary<uint, List<Transforms.EventData>> EventQ;
        public UInt32 FN_Min { get { return FrameNumbers[0]; } }

        private UInt32[] FrameNumbers;

        private ConsumerActiveDatasourceFlags ConsumerActiveDS;

        /// <summary>
        /// Per link component, the frames that fell outside the window; the key is created on the
        /// component's first link frame, before any increment can happen.
        /// </summary>
        public Dictionary<Guid, UInt32> LinkDroppedCount = new Dictionary<Guid, UInt32>();
        /// <summary>
        /// Per link component: the first link frame adds the key with 0 and each later frame from
        /// that component adds one.
        /// </summary>
        public Dictionary<Guid, UInt32> LinkPacketCount = new Dictionary<Guid, UInt32>();

        /// <summary>
        /// Each slot gets its own empty list up front, so Add and Shift can index any slot without
        /// null checks.
        /// </summary>
        public FrameQueue(int FrameThroughput, Pipelines.Pipeline pipeline)
        {
            this.FT = FrameThroughput;
            Q = new List<Frames.FwFrame>[Size];
            FrameNumbers = new UInt32[Size];
            for (int i = 0; i < Size; i++)
            {
                Q[i] = new List<Frames.FwFrame>();
            }
            // Stays true when RF is inactive, or when every allocated RF component is a
            // WiredAnalogInputComponent; a single other allocated RF component clears it.
            bool AnalogOnly = true;

            foreach (var DS in pipeline.mDataSources)
            {
                if (pipeline.GetActiveDataSources().Contains(DS.Key))
                {
                    if (DS.Key == EvrelixDevices.SourceType.TRIGNO_RF)
                    {
                        foreach (var c in DS.Value.ComponentRegistry.Values.Where(x => x.State == Utils.SelectionState.Allocated))
                        {
                            if (!(c is Components.WiredAnalogInputComponent))
                            {
                                AnalogOnly = false;
                            }
                        }
                    }
                }
            }

            ConsumerActiveDS = new ConsumerActiveDatasourceFlags(pipeline.GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_RF), pipeline.GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_LINK), AnalogOnly);

            EventQ = new Dictionary<uint, List<Transforms.EventData>>();
        }

        /// <summary>
        /// Merges events by frame number. An existing number's list is extended. A new number
        /// stores the caller's list object itself, so later merges for that number append into that
        /// same list.
        /// </summary>
        public void AddEvents(Dictionary<uint, List<Transforms.EventData>> events)
        {
            foreach (var epair in events)
            {
                if (EventQ.ContainsKey(epair.Key))
                {
                    EventQ[epair.Key].AddRange(epair.Value);
                }
                else
                {
                    EventQ.Add(epair.Key, epair.Value);
                }
            }
        }

        /// <summary>
        /// Slides the window forward by FT: slot i takes a copy of slot i + FT, the last FT slots
        /// are emptied and every frame number grows by FT. With Size 100 and FT 10, slots 10..99
        /// move to 0..89, slots 90..99 are cleared and numbers 0..99 become 10..109.
        /// </summary>
        public void Shift()
        {
            for (int i = 0; i < Size; i++)
            {
                if (i + FT < Size)
                {
                    // A fresh list is filled rather than taking the list from slot i + FT, because
                    // the last FT lists are cleared later in this loop and Q[i] would empty with
                    // them.
                    Q[i] = new List<Frames.FwFrame>();
                    Q[i].AddRange(Q[i + FT]);
                }
                else
                {
                    Q[i].Clear();
                }

                // Runs for every slot, cleared ones included, so the numbers stay consecutive.
                FrameNumbers[i] += (UInt32)FT;
            }

            // The next pop now needs a new threshold frame measured against the advanced FN_Min.
            Pop = false;
        }

        /// <summary>
        /// Returns the window midpoint minus currentFn in unsigned arithmetic. With the window at
        /// 0..99 the midpoint is (99 + 0) / 2 = 49, so currentFn 40 gives 9, while a currentFn
        /// above the midpoint wraps to a large uint. The initializing argument is not read.
        /// </summary>
        public uint GetSyncOffset(uint currentFn, bool initializing = false)
        {
            // computes delta needed to sync the given frame to the mid-frame of the queue
            return (FrameNumbers[Size - 1] + FrameNumbers[0]) / 2 - currentFn;
        }


        /// <summary>
        /// Files one frame into its slot, keeps the link packet and drop counts, and decides
        /// whether the window is ready to pop.
        /// </summary>
        public void Add(Frames.FwFrame f)
        {
            //Figure out first frame
            if (!Initialized)
            {
                // Runs on the first call only; from then on Shift keeps FN_Min + Size - 1 as the
                // top of the window.
                for (UInt32 i = 0; i < Size; i++)
                {
                    FrameNumbers[i] = i;
                }

                Initialized = true;

            }

            // The key must exist before the dropped-count increment below for out-of-window link
            // frames.
            if (!this.LinkDroppedCount.ContainsKey(f.ComponentId) && f.DSType == EvrelixDevices.SourceType.TRIGNO_LINK)
            {
                this.LinkDroppedCount.Add(f.ComponentId, 0);
            }

            if (this.LinkPacketCount.ContainsKey(f.ComponentId))
            {
                this.LinkPacketCount[f.ComponentId]++;
            }
            else if (f.DSType == EvrelixDevices.SourceType.TRIGNO_LINK)
            {
                this.LinkPacketCount.Add(f.ComponentId, 0);
            }

            if (f.DSType == EvrelixDevices.SourceType.TRIGNO_RF)
            {
                LastRFFrameAdded = f.FrameNumber;
            }

            if (f.DSType == EvrelixDevices.SourceType.TRIGNO_LINK)
            {
                // Link frames numbered FN_Min..FN_Min + Size - 1 go to their slot; any other link
                // frame is counted in LinkDroppedCount and not stored.
                if (FrameNumbers[Size - 1] >= f.FrameNumber && FrameNumbers[0] <= f.FrameNumber)
                {
                    Q[f.FrameNumber - FN_Min].Add(f);
                }
                else //does our link frame fall within our rfframe_min and rfframe_min + size?
                    if (f.FrameNumber >= FN_Min && f.FrameNumber < FN_Min + Size)
                {
                    Q[f.FrameNumber - FN_Min].Add(f);
                }
                else
                {
                    this.LinkDroppedCount[f.ComponentId]++;
                }
            }
            else
                //If on time put in queue - queue max is upper limit of either of them
                if (f.DSType != EvrelixDevices.SourceType.TRIGNO_LINK)
            {
                // Non-link frames in the window go to their slot. Frames above the window take the
                // first trace message and frames below it the second, and neither is stored. With
                // FN_Min 100, frame 250 logs the first message and frame 50 the second.
                if (f.FrameNumber >= FN_Min && f.FrameNumber < FN_Min + Size)
                {
                    Q[f.FrameNumber - FN_Min].Add(f);
                }
                else
                        //If late discard
                        if (f.FrameNumber > FN_Min)
                {
                    Utils.ApiTrace.Message($"+++ {f.ComponentId} was late by {f.FrameNumber - FN_Min} frames.");
                }
                //else early discard
                else if (f.FrameNumber != FN_Min)
                {
                    Utils.ApiTrace.Message($"--- {f.ComponentId}'s frame #{f.FrameNumber} was early by {f.FrameNumber - FN_Min} frames.");
                }
                else
                {
                    Utils.ApiTrace.Message($"ERROR, NON-RF FRAME OUT OF SCOPE. Component {f.ComponentId} at frame# {f.FrameNumber}");
                }
            }

            // With RF active, only RF frames can set Pop, although every frame was already filed
            // above.
            if (ConsumerActiveDS.RF && f.DSType != EvrelixDevices.SourceType.TRIGNO_RF)
            {
                return;
            }

            //Pop off queue when FT CONTINOUS VALUES have passed (and not just frames, in the case of link not all frames will exist)

            //determine if dongle
            bool dongleOnly = true;

            // dongleOnly stays true for non-RF frames, and for all frames when OnlyAnalog is set.
            // Only an RF frame whose component Guid has 0xEE at byte 4 clears it, and such a frame
            // never sets Pop.
            if (!ConsumerActiveDS.OnlyAnalog)
            {
                if (f.DSType == EvrelixDevices.SourceType.TRIGNO_RF)
                {
                    var sn = f.ComponentId.ToByteArray();
                    if (sn[4] == 0xEE)
                    {
                        dongleOnly = false;
                    }
                }
            }

            if (dongleOnly)
            {
                // With link active, a frame 20 or more past FN_Min pops; otherwise a frame FT past
                // it does. With FT 10, FN_Min 100 and no link, frame 110 sets Pop and frame 109
                // does not.
                if (ConsumerActiveDS.Link)
                {
                    if (f.FrameNumber >= FN_Min + 20)
                    {
                        Pop = true;
                    }
                }
                else if (f.FrameNumber >= FN_Min + FT)
                {
                    Pop = true;
                }
            }
        }

    }

    /// <summary>
    /// Drains one pipeline's frame queue and reports output through SendData and completion through
    /// ConsumerComplete. The pipeline is resolved from the IoC container by mId at each use.
    /// </summary>
    internal class Consumer
    {
        private DateTime StartDate;

        /// <summary>
        /// Starts as an empty lambda, so it can be raised without a null check.
        /// </summary>
        public EventHandler<Events.ComponentDataReadyEventArgs> SendData = (a, b) => { };

        /// <summary>
        /// Event that signals that the Consumer has ended and all collected frames have been sent to their respective datasources
        /// </summary>
        public EventHandler<Events.ConsumerCompleteEventArgs> ConsumerComplete = (a, b) => { };

        /// <summary>
        /// Seconds of data emitted so far, returned by every exit of Start. Start never resets it,
        /// so it keeps growing across Start calls on the same instance.
        /// </summary>
        private double mCollectionTime;

        /// <summary>
        /// Read from the PipelineController at each Start; it is the number of slots emitted per
        /// pop.
        /// </summary>
        private int mFrameThroughput;

        private string mId;

        internal Consumer(string id)
        {
            mId = id;
        }

        /// <summary>
        /// Blocks on consumerQueue and returns the collection time in seconds. It ends when the
        /// queue completes, cts is canceled, the time limit passes, a stop-trigger cutoff is hit,
        /// or the allocated RF sensors report a near-zero sample rate. A time of 0 means no limit.
        /// The first delay seconds of data are skipped, and are sent as blank frames when
        /// userDelayOn is set; dTime is only stored.
        /// </summary>
        public double Start(BlockingCollection<Frames.FwFrame> consumerQueue, double time, DateTime dTime, bool userDelayOn, double delay, CancellationTokenSource cts)
        {
            StartDate = dTime;
            _ = Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mFileThing;
            // Resolved once and passed on to CleanUp as well.
            var transformModule = Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mTransformManager;
            Dictionary<Guid, int> frameCountPerId = new Dictionary<Guid, int>();
            Dictionary<Guid, Utils.SelectionState> allocationStatus = new Dictionary<Guid, Utils.SelectionState>();
            mFrameThroughput = Pipelines.PipelineController.Instance.GetFrameThroughput();
            // Starts at one throughput and grows by FT after each emitted window. BT components
            // that lose allocation have their frame count forced to this value, and it also sets
            // how many dummy BT frames are appended for them.
            int startup = mFrameThroughput;
            // Converts the delay to frames at 0.0135 s per frame, the same rate used for
            // collection time below; a delay of 0.27 gives 20 frames.
            int delayFrameTarget = (int)Math.Round(delay / 0.0135);
            int userDelayCounter = 0;

            // Registers each allocated component of each active source; the same id in two sources
            // would make Dictionary.Add throw ArgumentException.
            foreach (var item in Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources())
            {
                foreach (var component in Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[item].ComponentRegistry.Values.Where(x => x.State == Utils.SelectionState.Allocated))
                {
                    frameCountPerId.Add(component.Id, 0);
                    allocationStatus.Add(component.Id, component.State);
                }
            }

            FrameQueue FrameQ = new FrameQueue(mFrameThroughput, Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId));

            // Static events of each active source are merged into the queue before any frame is
            // read.
            foreach (var item in Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources())
            {
                DataSources.DataSource ds = Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[item];
                FrameQ.AddEvents(ds.GetStaticEvents());
            }

            try
            {
                foreach (var frame in consumerQueue.GetConsumingEnumerable(cts.Token))
                {
                    // The check comes before the frame is filed, so the first frame after the
                    // limit is not processed. This exit reports Canceled false and skips CleanUp.
                    if (time != 0 && mCollectionTime > time)
                    {
                        ConsumerComplete(this, new Events.ConsumerCompleteEventArgs() { Canceled = false });
                        return mCollectionTime;
                    }

                    // update allocation status for BT components if changed
                    if (frame.DSType == EvrelixDevices.SourceType.TRIGNO_BT)
                    {
                        // ToList snapshots the entries so allocationStatus can be written inside
                        // the loop.
                        foreach (KeyValuePair<Guid, Utils.SelectionState> status in allocationStatus.ToList())
                        {
                            foreach (DataSources.DataSource ds in Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources.Values)
                            {
                                if (ds.ComponentRegistry.ContainsKey(status.Key))
                                {
                                    if (ds.GetComponent(status.Key).State != status.Value)
                                        allocationStatus[status.Key] = ds.GetComponent(status.Key).State;
                                    // Runs on every BT frame, so the count stays pinned to the
                                    // current startup value while the component is not allocated.
                                    if (allocationStatus[status.Key] != Utils.SelectionState.Allocated)
                                        frameCountPerId[status.Key] = startup; //force intermediate/final packet to be sent in case the user stops collection before the intended amount of samples
                                }
                            }
                        }
                    }

                    // Ends at the first RF TrignoFrame numbered past its StopFrame while a stop
                    // trigger is awaited; CleanUp then emits what is buffered.
                    if (Utils.TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER
                        && frame is Frames.TrignoFrame && frame.DSType == EvrelixDevices.SourceType.TRIGNO_RF
                        && (frame as Frames.TrignoFrame).StopFrame < frame.FrameNumber) // frames may come in late after trigger, cut off data if late
                    {
                        CleanUp(FrameQ, transformModule);
                        return mCollectionTime;
                    }

                    FrameQ.Add(frame);
                    // A BT frame from a component that was not allocated at Start has no key here
                    // and throws KeyNotFoundException.
                    if (frame.DSType == EvrelixDevices.SourceType.TRIGNO_BT)
                        frameCountPerId[frame.ComponentId]++;

                    if (FrameQ.Pop)
                    {
                        // While delay is positive, each pop discards the first FT slots through
                        // Shift without running any data source. With FT 10 and a target of 20,
                        // counters 10 and 20 keep the delay and 30 exceeds it, so three windows
                        // are skipped.
                        if (delay > 0)
                        {
                            if (userDelayOn)
                            {
                                //user has requested a data delay, transmit empty data here instead
                                Transforms.FrameData[] t_emptyframes = new Transforms.FrameData[mFrameThroughput];
                                for (int j = 0; j < mFrameThroughput; j++)
                                {   //construct list of empty frames
                                    // Blank frames numbered FN_Min..FN_Min + FT - 1 take the place
                                    // of the skipped slots.
                                    Transforms.FrameData emptyFrame = transformModule.GetBlankTransformFrame(FrameQ.FN_Min + (uint)j);
                                    t_emptyframes[j] = emptyFrame;
                                }
                                SendData(this, new Events.ComponentDataReadyEventArgs() { Data = t_emptyframes });
                            }

                            //decrement our timer until we are done with our delay
                            FrameQ.Shift();
                            userDelayCounter += mFrameThroughput;
                            mCollectionTime += 0.0135 * mFrameThroughput; //seconds
                            if (userDelayCounter > delayFrameTarget)
                            {
                                delay = 0;
                            }
                        }
                        else
                        {
                            if (frame.DSType == EvrelixDevices.SourceType.TRIGNO_BT)
                            {
                                // append dummy BT data if needed
                                foreach (KeyValuePair<Guid, Utils.SelectionState> status in allocationStatus.Where(status => status.Value != Utils.SelectionState.Allocated))
                                {
                                    // Each non-allocated BT component gets startup dummy BtFrames,
                                    // numbered frameCountPerId - startup - i for i from 0 to
                                    // startup - 1.
                                    for (int i = 0; i < startup; i++)
                                        FrameQ.Add(new Frames.BtFrame(0, (uint)(frameCountPerId[status.Key] - startup - i), status.Key, 0, null, null, 0, true));
                                }
                            }

                            Dictionary<Guid, ushort>[] TStampFrames;
                            TStampFrames = new Dictionary<Guid, ushort>[mFrameThroughput];

                            Transforms.FrameData[] FrameData = new Transforms.FrameData[mFrameThroughput];
                            int totalFrameSampleCount = 0;

                            // Each of the first FT slots becomes one FrameData entry for frame
                            // FN_Min + i.
                            for (int i = 0; i < mFrameThroughput; i++)
                            {
                                // timestamps
                                TStampFrames[i] = new Dictionary<Guid, ushort>();

                                // Keeps only the first StartTime per link component within a slot,
                                // cast to ushort.
                                for (int j = 0; j < FrameQ.Q[i].Count; j++)
                                {
                                    if (FrameQ.Q[i][j].DSType == EvrelixDevices.SourceType.TRIGNO_LINK)
                                    {
                                        if (!TStampFrames[i].ContainsKey(FrameQ.Q[i][j].ComponentId)) //is contained?
                                        {
                                            TStampFrames[i].Add(FrameQ.Q[i][j].ComponentId, (ushort)(FrameQ.Q[i][j] as Frames.TrignoFrame).StartTime);
                                        }
                                    }
                                }

                                // FlushTransforms, a parallel ProcessFrameData over all data
                                // sources, then UpdateTransforms run in that order once per slot.
                                // Each source gets the slot index i and the same RadioData
                                // dictionary.
                                transformModule.FlushTransforms();
                                Dictionary<uint, Dictionary<Int32, string>> RadioData = new Dictionary<uint, Dictionary<Int32, string>>();
                                Parallel.ForEach(Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources.Values, (componentModule) =>
                                {
                                    componentModule.ProcessFrameData(FrameQ, i, RadioData);
                                });
                                transformModule.UpdateTransforms();

                                List<Transforms.EventData> fevents = new List<Transforms.EventData>();
                                // TryGetValue leaves fevents null when the slot's frame number has
                                // no events, and that null is what GetTransformFrames receives.
                                FrameQ.EventQ.TryGetValue(FrameQ.FN_Min + (uint)i, out fevents);
                                Guid[] bleGuidsWithDroppedSensors = new Guid[0];

                                if (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_LINK))
                                {
                                    bleGuidsWithDroppedSensors = (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[EvrelixDevices.SourceType.TRIGNO_LINK] as
                                        DataSources.TrignoLinkDataSource).DroppedBLESensors.ToArray();
                                }

                                // The returned sample count is summed only with RF active, because
                                // the time estimate below divides it by the RF MaxSampleRate.
                                if (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_RF))
                                {
                                    (Transforms.FrameData frameData, int frameSampleCount) = transformModule.GetTransformFrames(
                                        FrameQ.FN_Min + (uint)i, TStampFrames[i],
                                        Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[EvrelixDevices.SourceType.TRIGNO_RF].ComponentIdList, RadioData,
                                        bleGuidsWithDroppedSensors, fevents);

                                    FrameData[i] = frameData;
                                    totalFrameSampleCount += frameSampleCount;
                                }
                                else
                                {
                                    (Transforms.FrameData frameData, int _) = transformModule.GetTransformFrames(
                                        FrameQ.FN_Min + (uint)i, TStampFrames[i],
                                        new Guid[0], RadioData, bleGuidsWithDroppedSensors, fevents);

                                    FrameData[i] = frameData;
                                }
                            }

                            // Handlers get exactly FT frames per pop; Shift then moves the next FT
                            // frame numbers into slots 0..FT-1.
                            SendData(this, new Events.ComponentDataReadyEventArgs() { Data = FrameData });

                            FrameQ.Shift();

                            // With allocated RF components, time grows by samples over
                            // MaxSampleRate, so 200 samples at 2000 Hz add 0.1 s.
                            if (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_RF) //if we are using radio source
                                &&
                                Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[EvrelixDevices.SourceType.TRIGNO_RF].ComponentRegistry //and we have connected wireless emg components
                                .Where(x => x.Value.State == Utils.SelectionState.Allocated).Count() > 0)
                            {
                                //and the max sample rate is negligible (epsilon)
                                if (Math.Abs(Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[EvrelixDevices.SourceType.TRIGNO_RF].MaxSampleRate) < 0.001) //not connected like report frames
                                {
                                    //end consumer and anounce it
                                    Utils.ApiTrace.Message("All Sensor Disconnect. Stop Task Now.Collection time is :{0}", mCollectionTime);
                                    // A max sample rate under 0.001 with allocated RF components
                                    // ends collection here, after CleanUp has emitted what is
                                    // buffered.
                                    CleanUp(FrameQ, transformModule);
                                    return mCollectionTime;
                                }

                                //then update collection time with our estimates of the amount of samples this function has transmitted
                                //the time this frame contributed is the total sample count divided by the samples per second of that rate.
                                mCollectionTime += (totalFrameSampleCount /
                                    Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[EvrelixDevices.SourceType.TRIGNO_RF].MaxSampleRate); //seconds
                            }
                            else //if not, just use the frames that we transmitted and the frame throughput
                            {
                                // Without allocated RF components, time grows by 0.0135 s per
                                // frame, so FT 10 adds 0.135 s per pop.
                                mCollectionTime += 0.0135 * mFrameThroughput; //seconds
                            }

                            // After n emitted windows, startup equals FT * (n + 1).
                            startup += mFrameThroughput;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling cts leads to the same CleanUp as a completed queue.
                Utils.ApiTrace.Message("OperationCanceldException in Consumer, task has been terminated by outside source or timeout");
            }
            CleanUp(FrameQ, transformModule);

            return mCollectionTime;
        }

        /// <summary>
        /// Emits buffered frames in blocks after input stops, then raises ConsumerComplete with
        /// Canceled true whichever path led here.
        /// </summary>
        private void CleanUp(FrameQueue FrameQ, Transforms.TransformManager transformModule)
        {
            //logic clean up remaining frames
            int wirelessFrameIdThreshold = 0;
            // The threshold is the number of allocated RF components, or 0 when RF is inactive.
            if (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_RF))
            {
                wirelessFrameIdThreshold = Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[EvrelixDevices.SourceType.TRIGNO_RF].ComponentRegistry
                    .Values
                    .Where(x => x.State == Utils.SelectionState.Allocated)
                    .Count();
            }
            bool AnyFramesLeft = false;
            for (int k = 0; k < FrameQ.Size; k++)
            {
                AnyFramesLeft |= FrameQ.Q[k].Count > 0;
            }
            while (AnyFramesLeft)
            {
                int FramesLeft = 0;
                // Counts which of the first FT slots are ready. With RF active, a slot counts when
                // its RF frame count equals the threshold; otherwise any nonempty slot counts.
                // With three allocated RF components and slots 0..2 each holding three RF frames,
                // while the other slots fall short, FramesLeft is 3.
                for (int i = 0; i < mFrameThroughput; i++)
                {
                    if (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_RF))
                    {
                        if (FrameQ.Q[i]
                            .Select(x => x.DSType)
                            .Where(x => x == EvrelixDevices.SourceType.TRIGNO_RF)
                            .Count() == wirelessFrameIdThreshold)
                        {
                            FramesLeft++;
                        }
                    }
                    else if (FrameQ.Q[i].Count() > 0)
                    {
                        FramesLeft++;
                    }
                }
                // Stops as soon as none of the first FT slots qualifies, even if later slots still
                // hold frames.
                if (FramesLeft == 0)
                {
                    break;
                }

                Dictionary<Guid, ushort>[] TStampFrames;
                TStampFrames = new Dictionary<Guid, ushort>[mFrameThroughput];

                // Slots 0..FramesLeft-1 fill this array in frame order. FramesLeft never exceeds
                // FT, so TStampFrames covers every index.
                Transforms.FrameData[] FrameData2 = new Transforms.FrameData[FramesLeft];
                int totalFrameSampleCountForRf = 0;
                for (int i = 0; i < FramesLeft; i++)
                {
                    TStampFrames[i] = new Dictionary<Guid, ushort>();

                    for (int j = 0; j < FrameQ.Q[i].Count; j++)
                    {
                        if (FrameQ.Q[i][j].DSType == EvrelixDevices.SourceType.TRIGNO_LINK)
                        {
                            if (!TStampFrames[i].ContainsKey(FrameQ.Q[i][j].ComponentId)) //is contained?
                            {
                                TStampFrames[i].Add(FrameQ.Q[i][j].ComponentId, (ushort)(FrameQ.Q[i][j] as Frames.TrignoFrame).StartTime);
                            }
                        }
                    }

                    transformModule.FlushTransforms();
                    Dictionary<uint, Dictionary<Int32, string>> RadioData = new Dictionary<uint, Dictionary<int, string>>();
                    Parallel.ForEach(Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources.Values, (componentModule) =>
                    {
                        componentModule.ProcessFrameData(FrameQ, i, RadioData);
                    });
                    transformModule.UpdateTransforms();

                    List<Transforms.EventData> fevents = new List<Transforms.EventData>();
                    FrameQ.EventQ.TryGetValue(FrameQ.FN_Min + (uint)i, out fevents);
                    Guid[] bleGuidsWithDroppedSensors = new Guid[0];

                    if (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_LINK))
                    {
                        bleGuidsWithDroppedSensors = (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[EvrelixDevices.SourceType.TRIGNO_LINK] as
                            DataSources.TrignoLinkDataSource).DroppedBLESensors.ToArray();
                    }

                    if (Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).GetActiveDataSources().Contains(EvrelixDevices.SourceType.TRIGNO_RF))
                    {
                        (Transforms.FrameData frameData, int frameSampleCount) = transformModule.GetTransformFrames(
                            FrameQ.FN_Min + (uint)i, TStampFrames[i],
                            Utils.PortableIoc.Instance.Resolve<Pipelines.Pipeline>(mId).mDataSources[EvrelixDevices.SourceType.TRIGNO_RF].ComponentIdList, RadioData,
                            bleGuidsWithDroppedSensors, fevents);

                        FrameData2[i] = frameData;
                        totalFrameSampleCountForRf += frameSampleCount;
                    }
                    else
                    {
                        (Transforms.FrameData frameData, int _) = transformModule.GetTransformFrames(
                            FrameQ.FN_Min + (uint)i, TStampFrames[i],
                            new Guid[0], RadioData, bleGuidsWithDroppedSensors, fevents);

                        FrameData2[i] = frameData;
                    }
                }

                // The block is sent only when every entry is non-null; otherwise it is dropped and
                // Shift still advances.
                var provideData = true;
                foreach (var frame in FrameData2)
                {
                    provideData &= frame != null;
                }
                if (provideData)
                {
                    SendData(this, new Events.ComponentDataReadyEventArgs() { Data = FrameData2 });
                }

                // Shift moves by FT even when fewer slots were emitted, so slots FramesLeft..FT-1
                // of this block are not sent.
                FrameQ.Shift();

                AnyFramesLeft = false;
                // Add is no longer called, so each pass moves the contents FT slots closer to
                // empty; with Size 100 and FT 10, at most 10 passes.
                for (int k = 0; k < FrameQ.Size; k++)
                {
                    AnyFramesLeft |= FrameQ.Q[k].Count > 0;
                }
            }

            // Raised on every CleanUp call, including the stop-trigger and sensor-disconnect
            // exits.
            ConsumerComplete(this, new Events.ConsumerCompleteEventArgs() { Canceled = true });
        }
    }
}
