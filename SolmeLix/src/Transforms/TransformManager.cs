using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SolmeLix.Channels;
using SolmeLix.Exceptions;
using SolmeLix.Contracts;
using SolmeLix.Configurations;
using SolmeLix.Utils;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Owns the ordered transform list and the parent/child links between transforms;
    /// GenerateTopology must run after all adds and before UpdateTransforms.
    /// </summary>
    internal sealed class TransformManager : ITransformManager
    {
        /// <summary>
        /// Keyed by each transform's NodeId; every added transform gets an entry, which is removed
        /// again in RemoveTransform.
        /// </summary>
        internal Dictionary<Guid, Task> Tasks = new();
        /// <summary>
        /// List order is the processing order, so a transform feeding another should be added
        /// before it.
        /// </summary>
        internal List<Transform> Transforms = new();
        private bool mTopologyGenerated = false;

        private OutputConfig mOConfig;

        /// <summary>
        /// Sets the output config. Needed for passing on proper output guids for the map generated at configuration. 
        /// </summary>
        /// <param name="config"></param>
        public void SetOutputConfig(OutputConfig config)
        {
            var stopWatchOutputConfig = new Stopwatch();
            stopWatchOutputConfig.Start();
            mOConfig = config;
            stopWatchOutputConfig.Stop();
        }

        /// <summary>
        /// Returns all parent sensor guids for transform output channel
        /// </summary>
        /// <param name="channelGuid">transform channel </param>
        public IReadOnlyList<Guid> GetParentSensorGuids(Guid channelGuid) => mOConfig.GetTopParent(channelGuid);

        /// <summary>
        /// Adds a transform to the global transform pipeline, constructs buffers for transform's input channels
        /// and assigns a Guid to the transform
        /// </summary>
        /// <param name="transform"></param>
        public void AddTransform(Transform transform)
        {
            transform.ConnectTransformManager(this);
            transform.NodeId = Guid.NewGuid();
            Transforms.Add(transform);
            // Each new entry holds a task that throws if ever run.
            Tasks.Add(transform.NodeId, new Task(PlaceHolder));
        }

        /// <summary>
        /// Removes a transform from the global transform pipeline,, destroys buffers for transform's input channels
        /// and releases Guid from the pool of available guids for allocation
        /// </summary>
        /// <param name="transform"></param>
        public void RemoveTransform(Transform transform)
        {
            transform.DisconnectTransformManager();
            var guid = transform.NodeId;
            // FindIndex returns -1 for a transform never added, and RemoveAt(-1) then throws
            // ArgumentOutOfRangeException.
            var idx = Transforms.FindIndex(x => x.NodeId == guid);
            Transforms.RemoveAt(idx);
            Tasks.Remove(guid);
            // The links GenerateTopology made to the removed transform go with it.
            foreach (var other in Transforms)
            {
                other.ChildNodes.RemoveAll(id => id == guid);
                other.ParentNodes.RemoveAll(id => id == guid);
            }
        }

        private void PlaceHolder()
        {
            // Throws if run, since a real update method should have replaced this task.
            throw new TransformChainException("the fact that this is called means the tasks dont have an update method assigned ");
        }

        public List<Transform> TransformList { get { return Transforms; } }

        /// <summary>
        /// Add's channel to transform input channel buffers and updates transform input channels
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="channel"></param>
        public void AddInputChannel(Transform transform, Channel channel)
        {
            transform.AddIChan(channel);
        }

        /// <summary>
        /// Removes's channel from transform input channel buffers and updates transform input channels
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="channel"></param>
        public void RemoveInputChannel(Transform transform, Channel channel)
        {
            transform.RemoveIChan(channel);
        }

        /// <summary>
        /// Add's channel to transform output channel buffers and updates transform output channels
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="channel"></param>
        public void AddOutputChannel(Transform transform, Channel channel)
        {
            transform.AddOChan(channel);
        }

        /// <summary>
        /// Removes's channel to transform output channel buffers and updates transform output channels
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="channel"></param>
        public void RemoveOutputChannel(Transform transform, Channel channel)
        {
            transform.RemoveOChan(channel);
        }

        /// <summary>
        /// Sample new data on the input channels and process and generate new data on the output channels
        /// </summary>
        public void UpdateTransforms()
        {
            // Parent/child links are only filled in by GenerateTopology, so processing without
            // them is refused.
            if (!mTopologyGenerated)
            {
                throw new TransformChainException("Error: Transform Module not initialized, use GenerateTopology()");
            }

            // Transforms run one after another, in list order, inside one task, so each sees the
            // output written by the ones before it.
            var updater = new Task(() =>
            {
                foreach (var transform in Transforms) transform.Process();
            });
            // A failure in any Process call surfaces here from Wait and is only traced, not
            // rethrown; transforms after the failing one are skipped for this frame.
            try
            {
                updater.Start();
                updater.Wait();
            }
            catch (Exception ex)
            {
                ApiTrace.Message("Topology Wrong");
                ApiTrace.Message(ex.Message);
            }



        }

        /// <summary>
        /// Method to determine distinct topologies in the transform graph so they dont run more than once. 
        /// In the case of a single chain, this method returns a list containing one set of transforms.
        /// </summary>
        /// <returns>a List of transform ids for each independent dag</returns>
        public List<(List<Transform> transforms, List<Channel> hinputs, List<Channel> boutputs)> GetDistinctDags()
        {
            var transforms = Transforms.ToDictionary(t => t.NodeId);

            var channelsToTransforms = new Dictionary<Guid, List<Transform>>();
            foreach (var transform in Transforms)
            {
                foreach (var channel in transform.InputChannels.Concat(transform.OutputChannels))
                {
                    if (!channelsToTransforms.ContainsKey(channel.Id)) channelsToTransforms.Add(channel.Id, new List<Transform>());
                    channelsToTransforms[channel.Id].Add(transform);
                }
            }

            var outputChannels = Transforms.SelectMany(t => t.OutputChannels).Select(c => c.Id).ToHashSet();
            // Channels that no transform writes are the external inputs of the graph.
            var inputOnlyChannels = channelsToTransforms.Keys.Where(c => !outputChannels.Contains(c)).ToHashSet();

            var allLists = new List<List<Transform>>();
            //iterate through each transform, until all transforms found.
            var unassignedTransforms = new List<Transform>(TransformList);
            // Each pass takes one unassigned transform, collects its whole connected group and
            // removes it, so the loop ends after one pass per group.
            while (unassignedTransforms.Any())
            {
                //start from the first transform in the list
                var startingPoint = unassignedTransforms.First();
                //collect every transform connected to the starting point in the same DAG
                var linked = AllTransformsInTheSameDag(startingPoint, new HashSet<Guid>(), transforms, channelsToTransforms);

                // Group members are put back in manager order so the group runs in the same order
                // as UpdateTransforms.
                allLists.Add(linked.Select(t => transforms[t]).OrderBy(t => TransformList.IndexOf(t)).ToList());
                //remove all of these from the unassigned transforms, and repeat until complete.
                unassignedTransforms.RemoveAll(t => linked.Contains(t.NodeId));
            }

            // Per group: its transforms, its external inputs deduplicated by channel id, and its
            // unbound outputs.
            return allLists.Select(l => (
                    l,
                    l.SelectMany(t => t.InputChannels).Where(c => inputOnlyChannels.Contains(c.Id)).DistinctBy(c => c.Id).ToList(),
                    l.SelectMany(t => t.OutputChannels).Where(chan => !chan.IsBound).ToList()
                )
            ).ToList();
        }

        /// <summary>
        /// Depth-first walk over child links, parent links and shared channels; soFar is both the
        /// visited set and the result.
        /// </summary>
        private HashSet<Guid> AllTransformsInTheSameDag(Transform transform, HashSet<Guid> soFar,
            IReadOnlyDictionary<Guid, Transform> guidToTransform, IReadOnlyDictionary<Guid, List<Transform>> channelsToTransforms)
        {
            // Short circuit if we have already traversed this subgraph
            if (soFar.Contains(transform.NodeId)) return soFar;
            // Marked before recursing so cycles and shared channels end the walk instead of
            // recursing forever.
            soFar.Add(transform.NodeId);
            foreach (var childId in transform.ChildNodes)
                AllTransformsInTheSameDag(guidToTransform[childId], soFar, guidToTransform, channelsToTransforms);
            foreach (var parentId in transform.ParentNodes)
                AllTransformsInTheSameDag(guidToTransform[parentId], soFar, guidToTransform, channelsToTransforms);

            foreach (var chan in transform.InputChannels.Concat(transform.OutputChannels))
            {
                foreach (var transform3 in channelsToTransforms[chan.Id])
                {
                    AllTransformsInTheSameDag(transform3, soFar, guidToTransform, channelsToTransforms);
                }
            }

            return soFar;
        }
        /// <summary>
        /// Forces any output channels that are of type digitaltrigno to push their buffers at the end of every
        /// frame, so that their data propogates down the transform chain properly.
        /// </summary>
        public void FlushTransforms()
        {
            foreach (var transform in Transforms)
            {
                transform.FlushChans();
            }
        }

        /// <summary>
        /// Clear transform data buffers
        /// </summary>
        public void ClearTransformData()
        {
            foreach (var transform in Transforms)
            {
                transform.ClearBufferedData();
            }
        }

        /// <summary>
        /// Reset transforms
        /// </summary>
        public void ResetTransforms()
        {
            if (Transforms == null) return;
            foreach (var transform in Transforms)
            {
                transform.Reset();
                transform.ClearBufferedData();
            }
        }

        public void SetStaticTransforms(bool isStatic)
        {
            foreach (var transform in TransformList)
            {
                transform.SetStatic(isStatic);
            }
        }
        /// <summary>
        /// Create FrameData packets for current data available on transform output channels
        /// </summary>
        /// <returns></returns>
        public (FrameData, int) GetTransformFrames(uint fn, Dictionary<Guid, ushort> OffsetMap, Guid[] trignoSensorList, Dictionary<uint, Dictionary<int, string>> RadioData, Guid[] DroppedBLEDevicesFromLink, List<EventData> Events)
        {
            // Largest sample count among raw channels whose top parent is in trignoSensorList; it
            // stays 0 if there are none.
            var LongestEmgChan = 0;
            //Record the EvrelixEmgchannels that are expect to receive a valid frame

            var lostframeflagMap = new Dictionary<Guid, bool>();

            var sensorPackets = new Dictionary<Guid, List<ChannelData>>();

            var transformPackets = new List<TransformData>();

            var eventPackets = new List<EventData>();

            if (Events != null)
            {
                eventPackets.AddRange(Events);
            }

            // Raw data transforms become per-sensor packets, event transforms become events, and
            // time-series transforms become transform packets; other types send nothing.
            foreach (var transform in Transforms)
            {
                //if its a raw data transform, create a sensordata packet instead of regular old transform data
                if (transform is TransformRawData)
                {
                    foreach (var outChan in transform.OutputChannels)
                    {
                        if (outChan.Type == ChannelTypes.Event)
                        {
                            foreach (var sample in outChan.Samples)
                            {
                                var evtdata = new EventData(outChan.Id, sample);
                                eventPackets.Add(evtdata);
                            }
                            continue;
                        }

                        // Only the first top parent is used to group the channel under a sensor.
                        var topParent = mOConfig.GetTopParent(outChan.Id).ElementAt(0);
                        // The first channel seen for a sensor decides its lost-frame flag; later
                        // channels of the same sensor do not change it.
                        if (!lostframeflagMap.ContainsKey(topParent))
                        {

                            // A device dropped from the link is always flagged as lost, whatever
                            // its channel flags say.
                            if (DroppedBLEDevicesFromLink.Contains(topParent))
                            {
                                lostframeflagMap.Add(topParent, true);
                            }
                            else
                            {
                                // With no samples nothing is recorded here, and the sensor later
                                // gets false.
                                if (outChan.LostFrameFlag.Count > 0)
                                    lostframeflagMap.Add(topParent, outChan.LostFrameFlag[0]);
                            }

                        }

                        if (trignoSensorList.Contains(topParent) && LongestEmgChan < outChan.Samples.Count)
                            LongestEmgChan = outChan.Samples.Count;

                        var channelData = new ChannelData(outChan.Id);
                        channelData.Data.AddRange(outChan.Samples);
                        channelData.TriggeringFlagsBySample.AddRange(outChan.TriggeredSampleFlags);
                        if (!sensorPackets.ContainsKey(topParent)) sensorPackets.Add(topParent, new List<ChannelData>());
                        sensorPackets[topParent].Add(channelData);
                    }
                    continue;
                }



                if (transform.Type == TransformType.Event)
                {
                    foreach (var outChan in transform.OutputChannels)
                    {
                        // Bound outputs feed other transforms, so only unbound ones are sent out.
                        if (outChan.IsBound) continue;
                        foreach (var sample in outChan.Samples)
                        {

                            var evtdata = new EventData(outChan.Id, sample);
                            eventPackets.Add(evtdata);
                        }
                    }
                    continue;
                }


                if (transform.Type == TransformType.TimeSeries)
                {
                    foreach (var outChan in transform.OutputChannels)
                    {
                        if (outChan.IsBound) continue;
                        var transformData = new TransformData(outChan.Id, outChan.Samples);
                        transformPackets.Add(transformData);
                    }
                }
            }

            var sensorPacketCounter = 0;
            // One SensorData per sensor that had at least one non-event raw channel.
            var sendingSensorPackets = new SensorData[sensorPackets.Keys.Count];

            foreach (var guid in sensorPackets.Keys)
            {
                if (lostframeflagMap.ContainsKey(guid))
                {
                    sendingSensorPackets[sensorPacketCounter] = new SensorData(guid, lostframeflagMap[guid],
                        OffsetMap.ContainsKey(guid) ? OffsetMap[guid] : (ushort)0, sensorPackets[guid].ToArray());


                }
                else
                {
                    sendingSensorPackets[sensorPacketCounter] = new SensorData(guid, false,
                        OffsetMap.ContainsKey(guid) ? OffsetMap[guid] : (ushort)0, sensorPackets[guid].ToArray());

                }

                sensorPacketCounter++;
            }

            //check if time triggers happened during this frame
            bool startTriggerHappened = TimeAlignmentUtility.Instance.StartTrigger.TriggerInitialized && fn == 0;
            bool stopTriggerHappened = TimeAlignmentUtility.Instance.StopTrigger.TriggerInitialized && fn == TimeAlignmentUtility.Instance.LengthTriggeredTimeInFrames;

            return (new FrameData(
                    fn,
                    sendingSensorPackets,
                    transformPackets.ToArray(),
                    RadioData,
                    eventPackets.ToArray(),
                    startTriggerHappened,
                    stopTriggerHappened,
                    startTriggerHappened ? TimeAlignmentUtility.Instance.StartTrigger.TriggerOffset : (ushort)0,
                    stopTriggerHappened ? TimeAlignmentUtility.Instance.StopTrigger.TriggerOffset : (ushort)0
                ),
                LongestEmgChan);
        }

        /// <summary>
        /// An empty frame: no sensors, transforms, radio data or events, and no triggers.
        /// </summary>
        public FrameData GetBlankTransformFrame(uint fn) =>
            new(fn, null, null, null, null, false, false, 0, 0);

        public TransformData[] GetTransformData()
        {
            var transformPackets = new List<TransformData>();
            foreach (var transform in Transforms)
            {
                foreach (var outChan in transform.OutputChannels)
                {
                    if (outChan.IsBound) continue;
                    var transformData = new TransformData(outChan.Id, outChan.Samples);
                    transformPackets.Add(transformData);
                }
            }
            return transformPackets.ToArray();
        }
        /// <summary>
        /// Confirms that all transforms are configured properly, and establishes the parent/child
        /// links between transforms that share channels.
        /// </summary>
        /// <exception cref="TransformChainException"></exception>
        public void GenerateTopology()
        {
            // An empty pipeline is rejected here, which also keeps UpdateTransforms from ever
            // running an empty pipeline.
            if (Transforms.Count == 0) throw new TransformChainException("Error, pipeline cannot run without transforms.");
            foreach (var transform in Transforms)
            {
                if (!transform.VerifyChanCounts())
                {
                    throw new TransformChainException("Error, number of input or output channels does not match allocated channels, make sure number of input channels matches the number you specify at transform creation");
                }

                if (!transform.VerifyChanConfiguration())
                {
                    throw new TransformChainException("Error, channel configuration does not follow rules for transform");
                }

                if (!transform.VerifySampleRates())
                {
                    throw new TransformChainException("Error, input channels or sample rates do not suit the transform");
                }

                // Each pair is checked both ways, so a transform reading any channel another
                // writes becomes its child, giving O(n^2) comparisons.
                foreach (var transform2 in Transforms)
                {
                    if (transform.NodeId == transform2.NodeId) continue;

                    // Links are added to existing lists, so running this twice adds every link
                    // again.
                    if (transform.OutputChans.Keys.Intersect(transform2.InputChans.Keys).Any())
                    {
                        ApiTrace.Message("Node {0} is a parent of Node {1}.", transform.NodeId,
                            transform2.NodeId);
                        transform.ChildNodes.Add(transform2.NodeId);
                        transform2.ParentNodes.Add(transform.NodeId);
                    }
                }
            }
            mTopologyGenerated = true;
        }

        /// <summary>
        /// Shifts frame-relative times to global time; for example frame 3 with a 0.01 interval
        /// makes 0.002 into 0.032.
        /// </summary>
        private List<double> GetGlobalTimes(uint fn, double interval, List<double> frameTimes)
        {
            var globaltime = new List<double>();
            foreach (var time in frameTimes)
            {
                globaltime.Add(fn * interval + time);
            }
            return globaltime;
        }
    }
}
