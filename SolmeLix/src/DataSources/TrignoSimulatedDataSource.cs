using SolmeLix.Channels;
using SolmeLix.Configurations.Component;
using SolmeLix.DataConverters;
using SolmeLix.Events;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;
using SolmeLix.Utils.Trigno;
using System.Collections.Concurrent;
using System.Diagnostics;
using SolmeLix.Components;
using SolmeLix.Components.Simulated;
using SolmeLix.Channels.Simulated;
using SolmeLix.Contracts;
using SolmeLix.Configurations.DataSource;
using SolmeLix.EvrelixDevices;
using SolmeLix.Frames;


namespace SolmeLix.DataSources
{
    /// <summary>
    /// The SDK's own software source: simulated sensors whose channels are generated (or played
    /// from an SHPF file) frame by frame, one frame per mInterval, in step across the sensors.
    /// </summary>
    internal class SimulatedDataSource : DataSource, ITrignoSimulatedManager
    {
        /// <summary>
        /// Frame interval in milliseconds: the Trigno frame of 13.5 ms that the consumer counts.
        /// </summary>
        internal static double mInterval = 13.5;

        // Sensors added by the caller (or made by a scan); a scan registers them.
        private readonly List<SensorSim> mSensors = new List<SensorSim>();
        private readonly Dictionary<uint, List<EventData>> mStaticEvents = new Dictionary<uint, List<EventData>>();
        private int mFrameConcatenation = 1;
        private volatile bool mRun;
        private Task mReading = Task.CompletedTask;

        public SimulatedDataSource(string pipelineId) : base("Simulated", pipelineId)
        {
            DSType = SourceType.SIMULATED;
        }

        public List<SensorSim> Components => ComponentRegistry.Values.Cast<SensorSim>().OrderBy(c => c.PairNumber).ToList();

        public bool IgnoreFirmwareRequirements { get; set; }

        #region ITrignoSimulatedManager

        public void AddComponent(SensorSim sensor)
        {
            if (!mSensors.Contains(sensor))
            {
                mSensors.Add(sensor);
            }
        }

        public void AddComponent(Components.Component sensor)
        {
            if (!(sensor is SensorSim sim))
            {
                throw new InvalidOperationException("Error, only simulated components can be added to the simulated source");
            }
            AddComponent(sim);
        }

        public void RemoveComponent(SensorSim sensor)
        {
            mSensors.Remove(sensor);
            RemovePhysicalComponent(sensor);
        }

        public void AddStaticEvent(uint frameNumber, EventData eventData)
        {
            if (!mStaticEvents.ContainsKey(frameNumber))
            {
                mStaticEvents[frameNumber] = new List<EventData>();
            }
            mStaticEvents[frameNumber].Add(eventData);
        }

        public void RemoveStaticEvent(uint frameNumber, EventData eventData)
        {
            if (mStaticEvents.TryGetValue(frameNumber, out var events) && events.Remove(eventData) && events.Count == 0)
            {
                mStaticEvents.Remove(frameNumber);
            }
        }

        /// <summary>
        /// Builds a channel from config and adds it to comp, or to a new sensor added to this
        /// source when comp is null. False when the SHPF file gives no such channel; a new sensor
        /// is then not added.
        /// </summary>
        public bool AddSimulatedChannel(SimChanConfig config, SensorSim comp = null)
        {
            var made = comp == null;
            if (made)
            {
                comp = new SensorSim(Guid.NewGuid()) { PairNumber = mSensors.Count + 1 };
            }

            ChannelSim chan;
            if (config.SignalType == SignalType.SHPF)
            {
                var file = new ShpfDataSim(config.ShpfPath).shpf.mChannels;
                if (config.ShpfChannel < 0 || config.ShpfChannel >= file.Count || file[config.ShpfChannel].channelWidth == 0)
                {
                    ApiTrace.Message("Error, the SHPF file has no channel {0}", config.ShpfChannel);
                    return false;
                }
                var source = file[config.ShpfChannel];
                var width = source.channelWidth;
                chan = new ChannelSim(comp.PairNumber, width, source.unit, config.ChannelTiming, SignalType.SHPF)
                {
                    Name = source.name,
                    InternalName = source.internalName,
                    InternalGain = source.internalGain,
                    InternalOffset = source.internalOffset,
                    ExternalOffset = source.externalOffset,
                    // Frame k holds the file's samples k*width to k*width+width-1.
                    DataFrames = Enumerable.Range(0, source.mSamples.Count / width)
                        .Select(k => ((ushort)k, source.mSamples.GetRange(k * width, width).Select(x => Convert.ToDouble(x)).ToList()))
                        .ToArray()
                };
            }
            else
            {
                chan = new ChannelSim(comp.PairNumber, config.SamplesPerFrame, config.Unit, config.ChannelTiming,
                    config.SignalType, config.Frequency, config.Offset, config.Phase, config.Amplitude, config.Invert, config.ConstantValue)
                {
                    Name = config.Name,
                    InternalName = config.Name
                };
            }

            comp.SimChannels.Add(chan);
            if (made)
            {
                AddComponent(comp);
            }
            return true;
        }

        /// <summary>
        /// Frames handed to the queue at a time, the pacing then waiting frames × mInterval.
        /// </summary>
        public void SetFrameConcatenation(int frames)
        {
            mFrameConcatenation = Math.Max(frames, 1);
        }

        #endregion

        #region IManager

        public void ChangeComponentName(Guid guid, string name)
        {
            ComponentRegistry[guid].FriendlyName = name;
        }

        public bool ChangeChannelName(int sensorId, string internalName, string name)
        {
            foreach (var channel in Components.SelectMany(c => c.SimChannels))
            {
                if (channel.SensorId == sensorId && channel.InternalName == internalName && channel.Name != name)
                {
                    channel.Name = name;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Simulated sensors have no device memory or stored system state.
        /// </summary>
        public void UpdateMemoryComponentInfo(int sid)
        {
        }

        public void UpdateSystemStateLocalStorage()
        {
        }

        #endregion

        #region DataSource

        /// <summary>
        /// Registers the added sensors. With none added, NumberOfSensors default sensors (one
        /// default channel each) are made from the SimDsConfig registered under "" if there is one.
        /// </summary>
        internal override Task<bool> ScanForComponents()
        {
            if (mSensors.Count == 0 && PortableIoc.Instance.TryResolve<SimDsConfig>(out var config, ""))
            {
                for (var i = 0; i < config.NumberOfSensors; i++)
                {
                    var sensor = new SensorSim(Guid.NewGuid()) { PairNumber = i + 1, FriendlyName = "Simulated Sensor " + (i + 1) };
                    AddSimulatedChannel(new SimChanConfig { Name = SimCmd.Sine }, sensor);
                    AddComponent(sensor);
                }
            }

            foreach (var sensor in mSensors.Where(s => !ContainComponent(s.Id)))
            {
                AddPhysicalComponent(sensor);
            }

            ProcessComponentEvent(ComponentEvent.ScanComplete, null);
            return Task.FromResult(true);
        }

        internal override void ConfigureDatasource()
        {
        }

        /// <summary>
        /// Fills Chans of every allocated sensor, first giving back the channels a disarm removed.
        /// </summary>
        internal override void ConfigureComponents()
        {
            foreach (var comp in Components.Where(c => c.State == SelectionState.Allocated))
            {
                comp.Configuration ??= new SimCompConfig();
                if (comp.SimChannels.Count == 0)
                {
                    comp.SimChannels.AddRange(comp.Configuration.Channels);
                }
                else
                {
                    comp.Configuration.Channels = comp.SimChannels.ToList();
                }
                comp.LoadConfiguration();
            }
        }

        internal override void UnconfigureComponents()
        {
            foreach (var comp in Components)
            {
                comp.UnloadConfiguration();
            }
        }

        /// <summary>
        /// Writes frame k of every allocated sensor before frame k + 1 of any, paced at mInterval,
        /// until the token, StopReadFrames, SimulationTime or the end of an SHPF channel. The
        /// queue is shared by all sources and is completed once at the end.
        /// </summary>
        internal override Task ReadFrames(BlockingCollection<FwFrame> outputQueue,
                                    Dictionary<string, (string, string)> outOfDateSensors,
                                    CancellationTokenSource cts)
        {
            mReading = Stream(outputQueue, cts);
            return mReading;
        }

        private async Task Stream(BlockingCollection<FwFrame> outputQueue, CancellationTokenSource cts)
        {
            mRun = true;
            var sensors = Components.Where(c => c.State == SelectionState.Allocated).ToList();
            var builders = sensors.Select(s => new SimFrameBuilder(s.Id, outputQueue)).ToList();

            var frames = long.MaxValue;
            if (DsConfig is SimDsConfig config && config.SimulationTime > 0)
            {
                frames = (long)Math.Round(config.SimulationTime * 1000 / mInterval);
            }
            foreach (var chan in sensors.SelectMany(s => s.SimChannels))
            {
                chan.SignalGenerator.Reset();
                if (chan.SignalType == SignalType.SHPF)
                {
                    frames = Math.Min(frames, chan.DataFrames.Length);
                }
            }

            ApiTrace.Message("Simulated source streaming {0} sensors", sensors.Count);
            var clock = Stopwatch.StartNew();
            for (long k = 0; k < frames && mRun && !cts.IsCancellationRequested; k++)
            {
                for (var s = 0; s < sensors.Count; s++)
                {
                    var data = new List<double>();
                    foreach (var chan in sensors[s].SimChannels)
                    {
                        data.AddRange(chan.SignalType == SignalType.SHPF
                            ? chan.DataFrames[k].doubles
                            : chan.SignalGenerator.Generate(chan.SamplesPerFrame, chan.SampleRate));
                    }
                    builders[s].ProcessFrame(data, 0);
                }

                if ((k + 1) % mFrameConcatenation == 0)
                {
                    var wait = (k + 1) * mInterval - clock.Elapsed.TotalMilliseconds;
                    if (wait > 0)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(wait));
                    }
                }
            }

            (builders.FirstOrDefault() ?? new SimFrameBuilder(Guid.Empty, outputQueue)).EndFrameProcess();
        }

        /// <summary>
        /// Returns once the read loop has ended, its last frame written for every sensor.
        /// </summary>
        internal override Task StopReadFrames()
        {
            mRun = false;
            return Task.WhenAny(mReading);
        }

        /// <summary>
        /// Copies, since the frame queue appends to the lists it is given.
        /// </summary>
        internal override Dictionary<uint, List<EventData>> GetStaticEvents()
        {
            return mStaticEvents.ToDictionary(e => e.Key, e => e.Value.ToList());
        }

        internal override Task<bool> StreamInformation()
        {
            return Task.FromResult(true);
        }

        internal override Task<bool> StopStreamingInformation()
        {
            return Task.FromResult(true);
        }

        internal override Task<bool> EnableSelectedComponent(Components.Component component)
        {
            if (component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, component was found in an invalid state.");
                return Task.FromResult(false);
            }
            component.State = SelectionState.Allocated;
            return Task.FromResult(true);
        }

        internal override Task<bool> DisableSelectedComponent(Components.Component component)
        {
            if (component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, cannot disable an invalid component");
                return Task.FromResult(false);
            }
            component.State = SelectionState.Available;
            return Task.FromResult(true);
        }

        internal override Task Destroy()
        {
            mRun = false;
            ComponentRegistry.Clear();
            return Task.CompletedTask;
        }

        protected override Dictionary<string, string> LoadDeviceInfo()
        {
            return new Dictionary<string, string>();
        }

        internal override string GetFirmwareVersion(int deviceIndex, int firmwareVersionLength, bool keepOpen = false)
        {
            return string.Empty;
        }

        internal override void UpdateDataSourceErrors(int deviceIndex, string firmwareVersion)
        {
        }

        #endregion
    }
}
