/*
 * Wraps a SolmeLix pipeline so a caller can validate a key and license, connect a Trigno RF or
 * Link source, scan and pair sensors, set up transforms, triggers and wired analog inputs, and
 * stream data. ValidateBase leads to Init and then BaseConnect, which builds RFPipeline, hooks the
 * collection and component events, and sets isValidated; scan, select and configure need that flag
 * first. While collecting, event handlers append samples under _dataLock into per-channel lists
 * keyed by channel Guid. The Poll methods swap each list for an empty one and clear the ready
 * flags. A separate simulated pipeline follows the same event pattern with its own handlers and
 * the shared packet counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using SolmeLix;
using SolmeLix.Events;
using SolmeLix.Transforms;
using SolmeLix.Channels;
using SolmeLix.Pipelines;
using SolmeLix.EvrelixDevices;
using SolmeLix.Contracts;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.TrignoCentro;
using SolmeLix.Components;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Components.Simulated;
using Aero.PipeLine;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Aero.TrignoComms
{
    /// <summary>
    /// Holds all connection, buffer, trigger and analog state for one session. The pipelines
    /// themselves sit in the shared PipelineController.Instance list and are reached by position in
    /// PipelineIds.
    /// </summary>
    public class AeroBase
    {
        ///////////
        //Private vars
        ///////////
        private String key;
        /// <summary>
        /// Set by ValidateBase, with key, and read again by Init and InitSimData to build device
        /// sources.
        /// </summary>
        private String license;
        /// <summary>
        /// Replaced by Init or InitSimData, whichever runs last, and set back to null when
        /// BaseConnect fails.
        /// </summary>
        IEvrelixDevice DeviceSource;
        /// <summary>
        /// The pipeline appended by BaseConnect. Nearly every public method dereferences it, so
        /// BaseConnect must have succeeded first.
        /// </summary>
        Pipeline RFPipeline;
        /// <summary>
        /// Assigned only by LoadDataSource; the simulation methods dereference it directly.
        /// </summary>
        Pipeline SimPipeline;
        /// <summary>
        /// Reset to 0 when an RF collection starts, then raised by the number of YT frames in each
        /// converter event.
        /// </summary>
        public int FrameCount { get; private set; } = 0;
        /// <summary>
        /// Id of the component last passed to selectSensor. It is recorded even when that component
        /// was already Allocated.
        /// </summary>
        private Guid SelectedSensor;
        private int TotalLostPackets;
        private int TotalDataPoints;
        /// <summary>
        /// Taken from whichever of BaseConnect or LoadDataSource ran last, so a later call
        /// overwrites the earlier manager.
        /// </summary>
        private ITransformManager TransformManager;
        /// <summary>
        /// Rebuilt as a whole by UpdateSensorSelection on every scan, add, loss or removal event.
        /// It maps the name from sensorList.GetName to the sensor object.
        /// </summary>
        public Dictionary<String, SensorTrignoRf> SensorSelectionIndex = new Dictionary<string, SensorTrignoRf>();
        private bool doneScan;
        private int devCount;
        private int prevCount = 1;
        /// <summary>
        /// Gains one entry per simulated channel each time getSimData runs, or StreamSim runs while
        /// the sim pipeline is not Armed.
        /// </summary>
        private List<int> dataCount = new List<int>();
        private bool[] dataFlag;
        private SensorList sensorList;
        /// <summary>
        /// A semaphore with count 1 that pairSensors holds for the whole pairing call. cancelPair
        /// waits on it to learn when pairing has finished.
        /// </summary>
        public SemaphoreSlim PipelineMutex { get; private set; }
        /// <summary>
        /// Per-channel sample values keyed by channel Guid and guarded by _dataLock. Collection
        /// completion and StopData replace the whole dictionary, so samples not yet polled are
        /// dropped.
        /// </summary>
        private Dictionary<Guid, List<double>> _sensorData = new Dictionary<Guid, List<double>>();
        /// <summary>
        /// Per-channel (time, value) pairs. Handlers fill this only while getytdata is true;
        /// PollYTData and PollYTDataByString drain it.
        /// </summary>
        private Dictionary<Guid, List<(double, double)>> _sensorYTData = new Dictionary<Guid, List<(double, double)>>();
        /// <summary>
        /// Replaced at the start of each pairSensors call, so cancelPair always cancels the most
        /// recent pairing attempt.
        /// </summary>
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Guards both sample dictionaries between the event threads that append and the callers
        /// that poll or reset them.
        /// </summary>
        private readonly object _dataLock = new object();
        /// <summary>
        /// Set by the value handlers after each event and cleared by PollData and PollDataByString;
        /// CheckDataQueue reports it.
        /// </summary>
        private bool DataReady;
        /// <summary>
        /// Set only in YT mode by CollectionDataReadyYT and cleared by the YT poll methods.
        /// </summary>
        private bool YTDataReady;
        private bool logDataFlag;
        private string outputDirectory;
        /// <summary>
        /// Staged analog configuration. It reaches the receiver only when ApplyAnalogInputSettings
        /// pushes it, which happens after every scan.
        /// </summary>
        private WiredAnalogInputSettings _analogInputSettings = new WiredAnalogInputSettings();
        /// <summary>
        /// Six name slots indexed by zero-based channel. SetAnalogInputChannel fills them and
        /// ApplyAnalogInputChannelNames copies them onto the wired analog component.
        /// </summary>
        private string[] analogChannelNames = new string[6];
        /// <summary>
        /// Set when the simulated collection completes; StreamSim clears it only when the previous
        /// run counted packets.
        /// </summary>
        private bool SimStreamDone;

        //trigger stuff
        public bool pairing = false;
        /// <summary>
        /// Set by SetTrigger with triggerType 0 or by the triggering Configure overload. When true,
        /// the value handler keeps only samples carrying a triggering flag.
        /// </summary>
        public bool startTriggerEnabled = false;
        /// <summary>
        /// Set by SetTrigger with triggerType 1 or by the triggering Configure overload.
        /// </summary>
        public bool stopTriggerEnabled = false;
        /// <summary>
        /// Raised at collection start when a start trigger is enabled, and cleared by the first
        /// data event that follows.
        /// </summary>
        public bool waitingForStartTrigger = false;
        /// <summary>
        /// Raised at collection start with only a stop trigger, or after the start trigger fires.
        /// CollectionComplete clears it and logs the stop trigger.
        /// </summary>
        public bool waitingForStopTrigger = false;
        /// <summary>
        /// Chosen by Start. It decides whether CollectionDataReadyYT writes time/value pairs to
        /// _sensorYTData or bare values to _sensorData.
        /// </summary>
        public bool getytdata = false;
        /// <summary>
        /// True after a Configure call succeeds; ResetPipeline and a failed Configure set it back
        /// to false.
        /// </summary>
        public bool pipelineConfigured = false;
        /// <summary>
        /// Created by BaseConnect around RFPipeline. SetTrigger, SetSyncOutput and the non-trigger
        /// Configure go through it.
        /// </summary>
        DataLine dataPipe;

        /// <summary>
        /// Position of the simulated pipeline in PipelineIds when LoadDataSource ran; it is passed
        /// to each SimLine.
        /// </summary>
        private int SimPipeIdx;
        /// <summary>
        /// Counts data events from both the RF value handler and the simulated handler; StreamSim
        /// resets it to 0 before a new run.
        /// </summary>
        private int totPackets;

        // validation
        public bool isValidated = false;
        /// <summary>
        /// Set by StopData. CollectionComplete reads it to decide whether to disarm the pipeline
        /// after a stop.
        /// </summary>
        public bool stopAndReset = false;

        private Dictionary<Guid, List<(double, double)>>.KeyCollection keys;

        /// <summary>
        /// Creates only the semaphore. ValidateBase, or Init after the key and license are set,
        /// must run before any method that uses RFPipeline.
        /// </summary>
        public AeroBase()
        {
            // An initial count of 1 lets one pairing call hold the semaphore at a time.
            PipelineMutex = new SemaphoreSlim(1);
        }

        ///////////
        //Public Access functions (API CALLS)
        ///////////
        public void ValidateBase(String key, String license)
        {
            // Init reads these fields rather than parameters, so this is how the credentials reach
            // the device source.
            this.key = key;
            this.license = license;
            Init();
        }

        /// <summary>
        /// Builds the portable device source from the stored key and license, asks it for a
        /// combined RF and Link data source, and connects that source. Validation failures come
        /// back as PipelineException.
        /// </summary>
        public void Init()
        {
            DeviceSourcePortable deviceBase = null;
            //Create data source instance to manage data input.
            try
            {
                // The constructor checks the key and license. A PipelineException is logged here
                // and rethrown unchanged to the caller.
                deviceBase = new DeviceSourcePortable(key, license);
            }
            catch (SolmeLix.Exceptions.PipelineException)
            {
                Console.WriteLine("SolmeLix: Failed to validate key/license");
                throw;
            }

            //Get Trigno RF data source and you can designate the name of the instance.
            deviceBase.SetDebugOutputStream(Console.WriteLine);

            // One data source covers both source types under a single instance name, so RF and
            // Link sensors share RFPipeline.
            DeviceSource = deviceBase.GetDataSource(
                new[] { SourceType.TRIGNO_RF, SourceType.TRIGNO_LINK },
                "Evrelix Pipeline"
            );

            //Set key and license
            DeviceSource.Key = key;
            // Credentials are copied onto the source before BaseConnect adds it to the controller.
            DeviceSource.License = license;
            BaseConnect();
        }

        /// <summary>
        /// Registers DeviceSource as a new pipeline, takes it back by index, and wires its events.
        /// isValidated becomes true only when every step succeeds.
        /// </summary>
        public void BaseConnect()
        {
            try
            {
                // With two or more pipelines registered, the one at index 0 is removed first. For
                // example, two pipelines drop to one, and the new one is then appended at index 1.
                if (PipelineController.Instance.PipelineIds.Count > 1)
                {
                    PipelineController.Instance.RemovePipeline(0);
                }

                // AddPipeline appends, so the new pipeline is read back from the last index below.
                PipelineController.Instance.AddPipeline(DeviceSource, "", false);

                // Last index of the list. With a count of 2 this gives 1, the pipeline just added.
                int pipelineCount = PipelineController.Instance.PipelineIds.Count - 1;
                RFPipeline = PipelineController.Instance.PipelineIds[pipelineCount];
                TransformManager = PipelineController.Instance.PipelineIds[pipelineCount].TransformManager;

                // Register the YT Data converter
                var ytdata = new SolmeLix.DataConverters.LiveDataYTConverter(RFPipeline);

                // Collection start and completion drive the trigger flags and clear the buffers.
                RFPipeline.CollectionStarted += CollectionStarted;
                RFPipeline.CollectionComplete += CollectionComplete;
                // Each component event rebuilds SensorSelectionIndex, and ComponentAdded also ends
                // the pairing flag.
                RFPipeline.TrignoRfManager.ComponentAdded += ComponentAdded;
                RFPipeline.TrignoRfManager.ComponentLost += ComponentLost;
                RFPipeline.TrignoRfManager.ComponentRemoved += ComponentRemoved;
                RFPipeline.TrignoRfManager.ComponentScanComplete += ComponentScanComplete;
                RFPipeline.TrignoRfManager.InformationScanTime = 3;

                // Register data recieved event
                ytdata.DataReady += CollectionDataReadyYT;
                // Reached only after every handler is attached, so a failure earlier leaves the
                // instance unvalidated.
                isValidated = true;
                // DataLine and SensorList are created only on success, so dataPipe stays null
                // after a failed connect.
                dataPipe = new DataLine(RFPipeline);
                sensorList = new SensorList();
            }
            catch (SolmeLix.Exceptions.PipelineException)
            {
                Console.WriteLine("SolmeLix: Failed To Initalize RF Data Source");
                // On failure the pipeline at index 0 is removed and DeviceSource is cleared before
                // the exception is rethrown.
                PipelineController.Instance.RemovePipeline(0);
                DeviceSource = null;
                throw;
            }
            ;
        }

        /// <summary>
        /// A start trigger takes precedence. The stop-trigger wait is raised here only when no
        /// start trigger is set; otherwise it is raised when the start trigger fires. FrameCount is
        /// reset for the new run.
        /// </summary>
        private void CollectionStarted(object sender, CollectionStartedEvent e)
        {
            if (startTriggerEnabled)
            {
                Console.WriteLine("Waiting for start trigger...");
                this.waitingForStartTrigger = true;
            }
            else if (stopTriggerEnabled)
            {
                // Start collecting data now but watch for a stop event
                this.waitingForStopTrigger = true;
            }
            else
            {
                Console.WriteLine("Collection Started");
            }
            FrameCount = 0;
        }

        /// <summary>
        /// Walks packets, then sensors, then channels, then samples, and creates a list the first
        /// time a channel Id appears. With any trigger enabled, only samples whose
        /// TriggeringFlagsBySample entry is true are kept. For example, data [1, 2, 3] with flags
        /// [false, true, true] appends 2 and 3.
        /// </summary>
        private void CollectionDataReady(object sender, ComponentDataReadyEventArgs e)
        {
            // The first data event after a start-trigger wait counts as the start trigger firing.
            // A stop-trigger wait is armed at that moment if one is enabled.
            if (startTriggerEnabled & this.waitingForStartTrigger)
            {
                this.waitingForStartTrigger = false;
                Console.WriteLine("Start Trigger Occured");
                if (this.stopTriggerEnabled)
                {
                    this.waitingForStopTrigger = true;
                }
            }

            // The append runs under _dataLock so a concurrent poll or reset cannot swap a list
            // mid-write.
            lock (_dataLock)
            {
                for (int p = 0; p < e.Data.Count(); p++)
                {
                    for (int i = 0; i < e.Data[p].SensorData.Count(); i++)
                    {
                        for (int c = 0; c < e.Data[p].SensorData[i].ChannelData.Count(); c++)
                        {

                            if (!_sensorData.ContainsKey(e.Data[p].SensorData[i].ChannelData[c].Id))
                            {
                                _sensorData.Add(e.Data[p].SensorData[i].ChannelData[c].Id, new List<double>());
                            }

                            for (int d = 0; d < e.Data[p].SensorData[i].ChannelData[c].Data.Count(); d++)
                            {
                                // The sample filter applies when either trigger is enabled, not
                                // only the start trigger.
                                if (startTriggerEnabled | stopTriggerEnabled)
                                {
                                    if (e.Data[p].SensorData[i].ChannelData[c].TriggeringFlagsBySample[d])
                                    {
                                        _sensorData[e.Data[p].SensorData[i].ChannelData[c].Id].Add(e.Data[p].SensorData[i].ChannelData[c].Data[d]);
                                    }
                                }
                                else
                                {
                                    _sensorData[e.Data[p].SensorData[i].ChannelData[c].Id].Add(e.Data[p].SensorData[i].ChannelData[c].Data[d]);
                                }
                            }
                        }
                    }
                }
            }
            // Set after the lock is released, and set even when every sample was filtered out.
            DataReady = true;
            totPackets++;
        }
        /// <summary>
        /// Each element of YTData maps a channel Guid to (time, value) pairs. Pairs with a negative
        /// time are dropped. For example, (-0.01, 5), (0.0, 6), (0.01, 7) leaves the last two,
        /// which go to _sensorYTData in YT mode or as values 6 and 7 to _sensorData otherwise.
        /// </summary>
        internal void CollectionDataReadyYT(object sender, SolmeLix.DataConverters.YTDataReadyEventArgs e)
        {
            if (startTriggerEnabled & this.waitingForStartTrigger)
            {
                this.waitingForStartTrigger = false;
                Console.WriteLine("Start Trigger Occured");
                if (this.stopTriggerEnabled)
                {
                    this.waitingForStopTrigger = true;
                }
            }

            lock (_dataLock)
            {
                for (int i = 0; i < e.YTData.Count(); i++)
                {

                    foreach (Guid guid in e.YTData[i].Keys)
                    {
                        // Only the dictionary that this mode writes to gains a key, so the other
                        // dictionary never sees new channels here.
                        if (getytdata && !_sensorYTData.ContainsKey(guid))
                        {
                            _sensorYTData.Add(guid, new List<(double, double)>());
                        }
                        else if (!getytdata && !_sensorData.ContainsKey(guid))
                        {
                            _sensorData.Add(guid, new List<double>());
                        }
                        // The Where filter is lazy and runs inside AddRange below, still under the
                        // lock.
                        var nonNegative = e.YTData[i][guid].Where(pair => pair.Item1 >= 0.0);
                        if (getytdata)
                        {
                            _sensorYTData[guid].AddRange(nonNegative);
                        }
                        else
                        {
                            // In value mode only Item2, the value, is kept and the time is
                            // discarded.
                            _sensorData[guid].AddRange(nonNegative.Select(pair => pair.Item2));
                        }
                    }
                }
            }
            // Only the flag that matches the current mode is raised, so CheckYTDataQueue stays
            // false in value mode.
            if (getytdata)
            {
                YTDataReady = true;
            }
            else
            {
                DataReady = true;
            }
            // Counts frames, not packets. An event carrying 3 YT frames adds 3.
            FrameCount += e.YTData.Length;
        }

        /// <summary>
        /// Logs the stop trigger if one was awaited and disarms when StopData asked for it. It then
        /// replaces both buffers, which discards anything not yet polled.
        /// </summary>
        private void CollectionComplete(object sender, CollectionCompleteEvent e)
        {
            Console.WriteLine("Collection Complete");
            if (this.waitingForStopTrigger)
            {
                Console.WriteLine("Stop Trigger Occured");
                this.waitingForStopTrigger = false;
            }
            if (stopAndReset == true)
            {
                // ResetPipeline returns a Task that is not awaited here, so the disarm may still
                // be running when the buffers are replaced.
                ResetPipeline();
            }
            lock (_dataLock)
            {
                _sensorData = new Dictionary<Guid, List<double>>();
                _sensorYTData = new Dictionary<Guid, List<(double, double)>>();
            }
        }

        /// <summary>
        /// Returns the count of data events from both the RF value handler and the simulated
        /// handler since the last reset.
        /// </summary>
        public int GetTotalPackets()
        {
            return totPackets;
        }

        /// <summary>
        /// An async void method, so callers cannot await the stop or observe its exceptions.
        /// </summary>
        public async void StopDataSim()
        {
            await SimPipeline.Stop();
            return;
        }

        private void CollectionStartedSim(object sender, CollectionStartedEvent e)
        {
            Console.WriteLine("Simulated Collection Started");
        }

        /// <summary>
        /// Appends every sample of every channel with no trigger filtering, creating a channel list
        /// on first sight.
        /// </summary>
        private void CollectionDataReadySim(object sender, ComponentDataReadyEventArgs e)
        {
            int lost = 0, datapoints = 0;
            // A null first entry drops the whole event without setting DataReady or counting a
            // packet.
            if (e.Data[0] == null)
            {
                return;
            }

            lock (_dataLock)
            {
                for (int j = 0; j < e.Data.Count(); j++)
                {
                    for (int i = 0; i < e.Data[j].SensorData.Count(); i++)
                    {
                        for (int c = 0; c < e.Data[j].SensorData[i].ChannelData.Count(); c++)
                        {
                            if (!_sensorData.ContainsKey(e.Data[j].SensorData[i].ChannelData[c].Id))
                            {
                                _sensorData.Add(e.Data[j].SensorData[i].ChannelData[c].Id, new List<double>());
                                _sensorData[e.Data[j].SensorData[i].ChannelData[c].Id].AddRange(e.Data[j].SensorData[i].ChannelData[c].Data);
                            }
                            else
                            {
                                _sensorData[e.Data[j].SensorData[i].ChannelData[c].Id].AddRange(e.Data[j].SensorData[i].ChannelData[c].Data);
                            }
                        }
                    }
                }
            }
            DataReady = true;
            TotalLostPackets += lost;
            TotalDataPoints += datapoints;
            // Shares totPackets with the RF handler. StreamSim resets it before a new simulated
            // run.
            totPackets++;
        }

        /// <summary>
        /// Only raises SimStreamDone, which CheckStreamStatus reports to the caller.
        /// </summary>
        private void CollectionCompleteSim(object sender, CollectionCompleteEvent e)
        {

            SimStreamDone = true;
            return;

        }

        /// <summary>
        /// Builds a simulated device source from the stored key and license and registers it. This
        /// replaces DeviceSource, so it must run after ValidateBase has set the credentials.
        /// </summary>
        [Obsolete]
        public void InitSimData()
        {

            DeviceSourcePortable deviceBase = new DeviceSourcePortable(key, license);
            //Get Trigno RF data source and you can designate the name of the instance.
            deviceBase.SetDebugOutputStream(Console.WriteLine);

            DeviceSource = deviceBase.GetDataSource(SourceType.SIMULATED, "Evrelix Sim Pipeline");

            //Set key and license
            DeviceSource.Key = key;
            DeviceSource.License = license;

            LoadDataSource(DeviceSource);

        }

        /// <summary>
        /// Appends the pipeline without removing any other and attaches the simulated handlers. It
        /// also overwrites TransformManager with the manager of this pipeline.
        /// </summary>
        [Obsolete]
        public void LoadDataSource(IEvrelixDevice ds)
        {
            PipelineController.Instance.AddPipeline(ds, "", false);

            int pipelineCount = PipelineController.Instance.PipelineIds.Count - 1;
            SimPipeline = PipelineController.Instance.PipelineIds[pipelineCount];
            TransformManager = PipelineController.Instance.PipelineIds[pipelineCount].TransformManager;

            SimPipeline.CollectionStarted += CollectionStartedSim;
            SimPipeline.CollectionDataReady += CollectionDataReadySim;
            SimPipeline.CollectionComplete += CollectionCompleteSim;
            // Recorded now; SimLine later receives this position rather than a reference lookup.
            SimPipeIdx = pipelineCount;
        }

        /// <summary>
        /// Only Configure reads this flag. When it is set and no directory was chosen, Configure
        /// defaults outputDirectory to "./".
        /// </summary>
        public void setDataLog(bool setFlag)
        {
            logDataFlag = setFlag;
        }

        public bool getDataLog()
        {
            return logDataFlag;
        }

        public void setOutputDir(string outputDir)
        {
            this.outputDirectory = outputDir;
        }

        public string getOutputDir()
        {
            return this.outputDirectory;
        }

        /// <summary>
        /// If the pipeline is Armed, it is disarmed before the trigger changes; that disarm is not
        /// awaited. triggerType 0 sets the start trigger flag and 1 sets the stop trigger flag; any
        /// other value goes to the device but leaves both local flags as they were.
        /// </summary>
        public void SetTrigger(bool isEnabled, byte channel, bool is5Volts, bool isRisingEdge, byte triggerType)
        {
            // dataPipe is checked first, so an unconnected instance skips GetPipelineState, which
            // would dereference RFPipeline, and reaches the throw below instead.
            if (this.dataPipe != null && GetPipelineState() == Pipeline.ProcessState.Armed)
            {
                ResetPipeline();
            }
            if (this.dataPipe == null)
            {
                Console.WriteLine("Aero - Error. Tried to configure trigger prior connecting to Trigno system");
                throw new PipelineException();
            }
            // The device is configured before the local flags change, so an exception here leaves
            // both flags as they were.
            this.dataPipe.SetTrigger(isEnabled, channel, is5Volts, isRisingEdge, triggerType);
            if (triggerType == 0)
            {
                this.startTriggerEnabled = isEnabled;
            }
            else if (triggerType == 1)
            {
                this.stopTriggerEnabled = isEnabled;
            }
        }

        /// <summary>
        /// Passes the sync output settings straight to dataPipe after the same connection check
        /// that SetTrigger uses.
        /// </summary>
        public void SetSyncOutput(bool isEnabled, byte channel, bool is5Volts, uint frequency)
        {
            if (this.dataPipe == null)
            {
                Console.WriteLine("Aero - Error. Tried to configure sync output prior connecting to Trigno system");
                throw new PipelineException();
            }
            this.dataPipe.SetSyncOutput(isEnabled, channel, is5Volts, frequency);
        }

        /// <summary>
        /// This overload builds a new DataLine instead of using dataPipe, and it also sets the
        /// local trigger flags. A missing RF source fails the receiver type check, which throws to
        /// the caller.
        /// </summary>
        public void Configure(List<int> selectedSensors, List<TransformSet> selectedTransforms, int frameThroughput = 2, bool starttrigger = false, bool stoptrigger = false)
        {
            // The flags are set before configuring, so they stay set even if configuration fails
            // below.
            this.startTriggerEnabled = starttrigger;
            this.stopTriggerEnabled = stoptrigger;

            // A fresh DataLine around RFPipeline is used for this call only; dataPipe is left
            // untouched.
            DataLine pipeline = new DataLine(RFPipeline);
            // Calls CheckValidated, so an unconnected instance throws here before anything is
            // configured.
            EnableDataSources();

            try
            {
                // The last argument is true only for a Centro receiver. GetTrignoReceiverType
                // throws PipelineException when no RF source info exists.
                pipeline.ConfigurePipeline(selectedTransforms, starttrigger, stoptrigger, frameThroughput, GetTrignoReceiverType() == TRIGNO_TYPE.CENTRO);
                pipelineConfigured = true;
            }
            catch (PipelineException e)
            {
                // Only the bandwidth-overlap failure is handled, by disarming the pipeline and
                // clearing pipelineConfigured. Any other PipelineException clears it too and goes
                // on to the caller.
                if (e.ToString().Contains("overlapping bandwidths"))
                {
                    Console.WriteLine("Aero Error: System Capacity Exceeded - Cannot Configure Pipeline");
                    pipelineConfigured = false;
                    // Disarms the pipeline without awaiting it and returns normally, so callers
                    // must check pipelineConfigured to detect this failure.
                    ResetPipeline();
                }
                else
                {
                    pipelineConfigured = false;
                    throw;
                }
            }
            // Logging only affects the directory default here; nothing else in this method reads
            // logDataFlag.
            if (logDataFlag)
            {
                if (outputDirectory == null)
                {
                    outputDirectory = "./";
                }
            }
        }

        // Version of Configure with no triggering
        public void Configure(List<TransformSet> selectedTransforms, int frameThroughput = 2)
        {
            // Uses the dataPipe built by BaseConnect and passes the receiver type itself. Unlike
            // the other overload, it leaves the trigger flags unchanged.
            EnableDataSources();

            try
            {
                dataPipe.ConfigurePipeline(selectedTransforms, GetTrignoReceiverType(), frameThroughput);
                pipelineConfigured = true;
            }
            catch (PipelineException e)
            {
                if (e.ToString().Contains("overlapping bandwidths"))
                {
                    Console.WriteLine("Aero Error: System Capacity Exceeded - Cannot Configure Pipeline");
                    pipelineConfigured = false;
                    // The same capacity-overlap handling as the triggering overload: disarm
                    // without awaiting and return normally with pipelineConfigured false.
                    ResetPipeline();
                }
                else
                {
                    pipelineConfigured = false;
                    throw;
                }
            }
            if (logDataFlag)
            {
                if (outputDirectory == null)
                {
                    outputDirectory = "./";
                }
            }
        }

        /// <summary>
        /// Reads only the first RF source-info entry and checks its keys in a fixed order, so the
        /// first match wins. An entry holding both "Centro ID" and "Base ID" yields CENTRO. Any
        /// failure throws PipelineException.
        /// </summary>
        public TRIGNO_TYPE GetTrignoReceiverType()
        {
            if (!RFPipeline.DataSourceInfo.ContainsKey(SourceType.TRIGNO_RF))
            {
                Console.WriteLine("Aero Error: No Rf data source connected");
                throw new PipelineException();
            }
            var trignoDeviceInfo = RFPipeline.DataSourceInfo[SourceType.TRIGNO_RF];
            if (trignoDeviceInfo.Count == 0)
            {
                Console.WriteLine("Aero Error: Could not find any Rf data source info");
                throw new PipelineException();
            }

            var info = trignoDeviceInfo[0];
            if (info.ContainsKey("Centro ID"))
                return TRIGNO_TYPE.CENTRO;
            if (info.ContainsKey("Dongle ID"))
                return TRIGNO_TYPE.LITE;
            if (info.ContainsKey("Base ID"))
                return TRIGNO_TYPE.BASESTATION;

            Console.WriteLine("Aero Error: Unknown Base type:");
            throw new PipelineException();
        }

        public bool IsLinkConnected()
        {
            // True when the connected pipeline reports a Link source among its types. Scan and
            // data-source setup branch on this.
            return RFPipeline.GetDataSourceTypes().Contains(SourceType.TRIGNO_LINK);
        }

        /// <summary>
        /// getytdata is set before the start, so the first converter events already route to the
        /// right buffer. This is async void, so callers cannot await it.
        /// </summary>
        public async void Start(bool ytdata)
        {
            getytdata = ytdata;
            await RFPipeline.Start();
            return;
        }

        /// <summary>
        /// When the sim pipeline is not Armed, this scans, configures a SimLine and records each
        /// channel's constant count. It then starts the pipeline on a pool thread and returns at
        /// once; CheckStreamStatus reports when the run completes.
        /// </summary>
        public async void StreamSim()
        {
            // Compares the state by its ToString name rather than by enum value.
            if (SimPipeline.CurrentState.ToString() != "Armed")
            {
                await SimPipeline.Scan();

                SimLine pipeline = new SimLine(TransformManager, SimPipeline, SimPipeIdx);

                pipeline.ConfigurePipeline();



                for (int i = 0; i < SimPipeline.TrignoSimulatedManager.Components.Count; i++)
                {
                    for (int j = 0; j < SimPipeline.TrignoSimulatedManager.Components[i].SimChannels.Count; j++)
                    {
                        var temp = SimPipeline.TrignoSimulatedManager.Components[i].SimChannels[j].GetConstants();

                        dataCount.Add(temp.Count);
                    }
                }
            }

            // A nonzero packet count marks a previous run, so the done flag and counter are reset
            // only then.
            if (totPackets != 0)
            {
                SimStreamDone = false;
                totPackets = 0;
            }

            // The task is not kept or awaited, so an exception from Start stays inside that task.
            Task.Run(() =>
            {
                SimPipeline.Start().Wait();
            });

            return;
        }

        /// <summary>
        /// If the sim pipeline is Off, this scans and configures it, blocking on the scan. It then
        /// returns one list per simulated channel, ordered by component and then by channel,
        /// holding that channel's constants converted to double.
        /// </summary>
        public List<List<double>> getSimData()
        {

            if (SimPipeline.CurrentState.ToString() == "Off")
            {

                // Wait blocks the calling thread until the scan finishes.
                SimPipeline.Scan().Wait();
                SimLine pipeline = new SimLine(TransformManager, SimPipeline, SimPipeIdx);

                pipeline.ConfigurePipeline();
            }

            List<List<double>> output = new List<List<double>>();

            for (int i = 0; i < SimPipeline.TrignoSimulatedManager.Components.Count; i++)
            {
                for (int j = 0; j < SimPipeline.TrignoSimulatedManager.Components[i].SimChannels.Count; j++)
                {
                    var temp = SimPipeline.TrignoSimulatedManager.Components[i].SimChannels[j].GetConstants();
                    double[] dataSum = new double[temp.Count];

                    for (int k = 0; k < temp.Count; k++)
                    {
                        dataSum[k] = Convert.ToDouble(temp[k]);
                    }

                    output.Add(dataSum.ToList());
                    // Each call appends counts again, so repeated calls grow dataCount by one
                    // entry per channel every time.
                    dataCount.Add(temp.Count);
                }
            }

            return output;
        }

        /// <summary>
        /// Returns one "type:rate" string per simulated channel in component, then channel, order.
        /// The rate is SampleRate multiplied by 1000, so a SampleRate of 2 gives "type:2000".
        /// </summary>
        public List<string> GetSimFrequencies()
        {

            List<string> output = new List<string>();

            for (int i = 0; i < SimPipeline.TrignoSimulatedManager.Components.Count; i++)
            {
                for (int j = 0; j < SimPipeline.TrignoSimulatedManager.Components[i].SimChannels.Count; j++)
                {
                    output.Add(SimPipeline.TrignoSimulatedManager.Components[i].SimChannels[j].Type + ":" + (SimPipeline.TrignoSimulatedManager.Components[i].SimChannels[j].SampleRate * 1000).ToString());

                }
            }
            return output;
        }

        public bool CheckStreamStatus()
        {
            return SimStreamDone;
        }

        /// <summary>
        /// A Finished state is polled in a tight loop for up to 2 seconds, blocking the caller. If
        /// the state changes after 0.5 s, the new state is returned; if not, Finished is returned
        /// after 2 s.
        /// </summary>
        public Pipeline.ProcessState GetPipelineState()
        {
            if (RFPipeline.CurrentState == Pipeline.ProcessState.Finished)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (sw.Elapsed < TimeSpan.FromSeconds(2))
                {
                    if (RFPipeline.CurrentState != Pipeline.ProcessState.Finished)
                    {
                        break;
                    }
                }
            }
            return RFPipeline.CurrentState;
        }

        /// <summary>
        /// The disarm request is stored before Stop, so CollectionComplete can act on it. Both
        /// buffers are replaced after Stop returns. This is async void, so callers cannot await it.
        /// </summary>
        public async void StopData(bool disarm = false)
        {
            this.stopAndReset = disarm;
            await RFPipeline.Stop();

            lock (_dataLock)
            {
                _sensorData = new Dictionary<Guid, List<double>>();
                _sensorYTData = new Dictionary<Guid, List<(double, double)>>();
            }
            return;
        }

        /// <summary>
        /// pipelineConfigured is cleared before the disarm, so it reads false even if
        /// DisarmPipeline fails.
        /// </summary>
        public async Task ResetPipeline()
        {
            pipelineConfigured = false;
            await RFPipeline.DisarmPipeline();
        }

        /// <summary>
        /// Reports whether a value-mode handler has appended since the last PollData or
        /// PollDataByString.
        /// </summary>
        public bool CheckDataQueue()
        {
            return DataReady;
        }

        public bool CheckYTDataQueue()
        {
            return YTDataReady;
        }
        /// <summary>
        /// Hands the caller the current list for each channel and leaves an empty list of the same
        /// capacity in its place. The handlers never write to the returned lists again. Channels
        /// keep their keys, so a channel that has appeared once keeps showing up, possibly with an
        /// empty list.
        /// </summary>
        public Dictionary<Guid, List<double>> PollData()
        {
            Dictionary<Guid, List<double>> temp = new Dictionary<Guid, List<double>>();
            try
            {
                lock (_dataLock)
                {
                    // The key snapshot lets the loop reassign entries in the dictionary while
                    // iterating.
                    var guids = _sensorData.Keys.ToList();
                    foreach (Guid guid in guids)
                    {
                        temp.Add(guid, _sensorData[guid]);
                        // Carrying the old capacity over avoids regrowing the list on the next
                        // burst of samples.
                        _sensorData[guid] = new List<double>(temp[guid].Capacity);
                    }
                }
            }
            catch (ArgumentException)
            {
                Console.WriteLine("Aero Error: Argument Exception at PollData()");
            }
            // Cleared outside the lock and even when nothing was returned.
            DataReady = false;
            return temp;
        }

        /// <summary>
        /// Same swap as PollData, but keyed by the Guid's default string form.
        /// </summary>
        public Dictionary<string, List<double>> PollDataByString()
        {
            Dictionary<string, List<double>> temp = new Dictionary<string, List<double>>();
            try
            {
                lock (_dataLock)
                {
                    var guids = _sensorData.Keys.ToList();
                    foreach (Guid guid in guids)
                    {
                        temp.Add(guid.ToString(), _sensorData[guid]);
                        _sensorData[guid] = new List<double>(temp[guid.ToString()].Capacity);
                    }
                }
            }
            catch (ArgumentException)
            {
                Console.WriteLine("Aero Error: Argument Exception at PollDataByString()");
            }
            DataReady = false;
            return temp;
        }

        /// <summary>
        /// The YT counterpart of PollData. It swaps out the (time, value) lists and clears
        /// YTDataReady.
        /// </summary>
        public Dictionary<Guid, List<(double, double)>> PollYTData()
        {
            Dictionary<Guid, List<(double, double)>> temp = new Dictionary<Guid, List<(double, double)>>();
            try
            {
                lock (_dataLock)
                {
                    var guids = _sensorYTData.Keys.ToList();
                    foreach (Guid guid in guids)
                    {
                        temp.Add(guid, _sensorYTData[guid]);
                        _sensorYTData[guid] = new List<(double, double)>(temp[guid].Capacity);
                    }
                }
            }
            catch (ArgumentException)
            {
                Console.WriteLine("Aero Error: Argument Exception at PollYTData()");
            }
            YTDataReady = false;
            return temp;
        }
        /// <summary>
        /// Same as PollYTData, keyed by the Guid's string form.
        /// </summary>
        public Dictionary<string, List<(double, double)>> PollYTDataByString()
        {
            Dictionary<string, List<(double, double)>> temp = new Dictionary<string, List<(double, double)>>();
            try
            {
                lock (_dataLock)
                {
                    var guids = _sensorYTData.Keys.ToList();
                    foreach (Guid guid in guids)
                    {
                        temp.Add(guid.ToString(), _sensorYTData[guid]);
                        _sensorYTData[guid] = new List<(double, double)>(temp[guid.ToString()].Capacity);
                    }
                }
            }
            catch (ArgumentException)
            {
                Console.WriteLine("Aero Error: Argument Exception at PollYTDataByString()");
            }
            YTDataReady = false;
            return temp;
        }

        private void ComponentScanComplete(object sender, ComponentScanCompletedEventArgs e)
        {
            UpdateSensorSelection();
        }

        /// <summary>
        /// Rebuilt from sensorList each time. ToDictionary throws ArgumentException when two
        /// sensors share a name.
        /// </summary>
        private void UpdateSensorSelection()
        {
            SensorSelectionIndex = sensorList.getValues().ToDictionary(x => sensorList.GetName(x), x => x);
        }

        /// <summary>
        /// A newly added component ends the pairing state even before pairSensors returns.
        /// </summary>
        public void ComponentAdded(object sender, ComponentAddedEventArgs e)
        {
            pairing = false;
            UpdateSensorSelection();
        }

        public void ComponentLost(object sender, ComponentLostEventArgs e)
        {
            UpdateSensorSelection();
        }

        public void ComponentRemoved(object sender, ComponentRemovedEventArgs e)
        {
            UpdateSensorSelection();
        }

        public void setSampleMode(int componentNum, string sampleMode)
        {
            sensorList.setSampleMode(componentNum, sampleMode);
        }

        public List<string> getSampleMode()
        {
            return sensorList.getSampleMode();
        }

        /// <summary>
        /// Returns silently for any receiver other than Centro, and throws if the receiver type
        /// cannot be read. An Armed pipeline is disarmed without awaiting. The staged settings go
        /// to wired input 0, then the selection and channel names are refreshed.
        /// </summary>
        public void ApplyAnalogInputSettings()
        {
            if (GetTrignoReceiverType() != TRIGNO_TYPE.CENTRO)
            {
                return;
            }

            if (GetPipelineState() == Pipeline.ProcessState.Armed)
            {
                ResetPipeline();
            }

            RFPipeline.TrignoRfManager.SetWiredAnalogInputConfiguration(0, _analogInputSettings);
            UpdateSensorSelection();
            ApplyAnalogInputChannelNames();
        }

        /// <summary>
        /// Finds the single wired analog component and copies the staged names onto its channels in
        /// order. SingleOrDefault throws if more than one component matches, and the method returns
        /// quietly if none does.
        /// </summary>
        private void ApplyAnalogInputChannelNames()
        {
            SensorTrignoRf analogInputComponent = RFPipeline
                .TrignoRfManager.Components
                .SingleOrDefault(s => s is WiredAnalogInputComponent);

            if (analogInputComponent == null)
            {
                return;
            }

            // The settings enum value, cast to byte, is the channel count. A 4-channel setting
            // needs a component with exactly 4 channels.
            if (analogInputComponent.TrignoChannels.Count() != (byte)_analogInputSettings.mChannelSettings)
            {
                Console.WriteLine($"Aero ERROR: could not set wired analog input channel names. " +
                                  $"Wired analog input component channel count: {(byte)_analogInputSettings.mChannelSettings} " +
                                  $"does not match the configured channel count {analogInputComponent.TrignoChannels.Count()}");
                throw new PipelineException();
            }

            for (int i = 0; i < (byte)_analogInputSettings.mChannelSettings; i++)
            {
                analogInputComponent.TrignoChannels[i].Name = analogChannelNames[i];
            }
        }

        /// <summary>
        /// The byte is cast to the channel-count enum and rejected if undefined; any failure here
        /// becomes PipelineException. Each channel then gets the same input mux, so numChannels 2
        /// without a microphone gives [CHANNEL_1, CHANNEL_1].
        /// </summary>
        public void SetAnalogInputConfig(byte numChannels, bool isMicEnabled)
        {
            try
            {
                // Casting an undefined byte to an enum does not throw in C#, so a count outside
                // the enum is refused first.
                if (!Enum.IsDefined((WiredAnalogInputSettings.NumberOfChannelsAndSampleRate)numChannels))
                {
                    throw new ArgumentOutOfRangeException(nameof(numChannels));
                }
                _analogInputSettings.mChannelSettings = (WiredAnalogInputSettings.NumberOfChannelsAndSampleRate)numChannels;
            }
            catch (Exception)
            {
                Console.WriteLine("Aero ERROR: invalid Analog Input Configuration provided. " +
                                  "Microphones only support 1 Channel. Analog inputs only support 0, 1, 2, 4, or 6 channels.");
                throw new PipelineException();
            }

            var inputMux = isMicEnabled ? WiredAnalogInputSettings.InputMux.CHANNEL_2 : WiredAnalogInputSettings.InputMux.CHANNEL_1;
            _analogInputSettings.mInputMux = Enumerable.Repeat(inputMux, (int)numChannels).ToArray();
        }

        /// <summary>
        /// channelIndex is 1-based. The zero-based index is computed before validation; for
        /// channelIndex 0 it wraps to 255, but the checks below throw first. channelRange picks a
        /// gain pair from the microphone table or the analog table.
        /// </summary>
        public void SetAnalogInputChannel(byte channelIndex, string channelName, byte channelRange)
        {
            byte zeroBasedIndex = (byte)(channelIndex - 1);
            // Microphone ranges map a range byte to an input and output gain pair.
            Dictionary<byte, Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>> MicROTranslation =
                new Dictionary<byte, Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>>()
                {
                    { 0, new Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>(WiredAnalogInputSettings.InputGain.V32, WiredAnalogInputSettings.OutputGain.V1) },
                    { 1, new Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>(WiredAnalogInputSettings.InputGain.V1_2, WiredAnalogInputSettings.OutputGain.V1) },
                };
            // Analog ranges 0 to 3 map to gain pairs; GetAnalogInputSettings maps these input
            // gains back to labels.
            Dictionary<byte, Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>> AnalogROTranslation =
                new Dictionary<byte, Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>>()
                {
                    { 0, new Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>(WiredAnalogInputSettings.InputGain.V1_8, WiredAnalogInputSettings.OutputGain.V1) },
                    { 1, new Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>(WiredAnalogInputSettings.InputGain.V1_2, WiredAnalogInputSettings.OutputGain.V1) },
                    { 2, new Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>(WiredAnalogInputSettings.InputGain.V4, WiredAnalogInputSettings.OutputGain.Zero) },
                    { 3, new Tuple<WiredAnalogInputSettings.InputGain, WiredAnalogInputSettings.OutputGain>(WiredAnalogInputSettings.InputGain.V32, WiredAnalogInputSettings.OutputGain.V2) }
                };

            // Microphone mode means one channel at 48 kHz with CHANNEL_2 as the first mux. The &&
            // keeps mInputMux[0] from being read unless the first test passes.
            bool isMicEnabled = _analogInputSettings.mChannelSettings == WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.FIRST_CHANNEL_48kHz &&
                                _analogInputSettings.mInputMux[0] == WiredAnalogInputSettings.InputMux.CHANNEL_2;

            // With 4 channels configured, indices 1 to 4 pass; 0 and 5 throw.
            if (channelIndex > (byte)_analogInputSettings.mChannelSettings || channelIndex == 0)
            {
                Console.WriteLine($"Aero ERROR - Invalid channel index provided for setting wired analog input setting. " +
                                  $"Currently configured to handle {(byte)_analogInputSettings.mChannelSettings} channels. " +
                                  $"Channel index provided: {channelIndex}. Channel indices are 1-indexed!");
                throw new PipelineException();
            }

            // In microphone mode only channel 1 may be set.
            if (channelIndex != 1 && isMicEnabled)
            {
                Console.WriteLine($"Aero ERROR - Invalid channel index provided while setting wired analog input setting. " +
                                  $"Microphone input is currently set. Channel index provided: {channelIndex}. " +
                                  $"Make sure to first reconfigure the analog input channel count");
                throw new PipelineException();
            }

            if (isMicEnabled && !MicROTranslation.ContainsKey(channelRange))
            {
                Console.WriteLine($"Aero ERROR - Invalid channel range provided. " +
                                  $"Microphone input supports only the following input voltage option: 0 = 0.09 V. " +
                                  $"Range provided: {channelRange}");
                throw new PipelineException();
            }

            if (!isMicEnabled && !AnalogROTranslation.ContainsKey(channelRange))
            {
                Console.WriteLine("Aero ERROR - Invalid channel range provided. " +
                                  "Analog input support the following input voltage options:" +
                                  "\n0 = 10 V\n1 = 5 V\n2 = 1 V\n3 = 0.1 V\n");
                throw new PipelineException();
            }

            // The gains go into the staged settings at the zero-based slot and reach the device on
            // the next ApplyAnalogInputSettings.
            if (isMicEnabled)
            {
                _analogInputSettings.mInputGain[zeroBasedIndex] = MicROTranslation[channelRange].Item1;
                _analogInputSettings.mOutputGain[zeroBasedIndex] = MicROTranslation[channelRange].Item2;
            }
            else
            {
                _analogInputSettings.mInputGain[zeroBasedIndex] = AnalogROTranslation[channelRange].Item1;
                _analogInputSettings.mOutputGain[zeroBasedIndex] = AnalogROTranslation[channelRange].Item2;
            }

            // The name is staged too, and copied to the component only when the settings are
            // applied.
            analogChannelNames[zeroBasedIndex] = channelName;
        }

        /// <summary>
        /// Builds a readable report: a heading with the channel setting and port, then one line per
        /// configured channel with its name and a range label decoded from the staged input gain.
        /// </summary>
        public string GetAnalogInputSettings()
        {
            string getMicRange(WiredAnalogInputSettings.InputGain inputGain)
            {
                // In microphone mode any gain other than V32 is reported as "5 V".
                return inputGain switch
                {
                    WiredAnalogInputSettings.InputGain.V32 => "0.09 V",
                    _ => "5 V"
                };
            }

            string getAnalogRange(WiredAnalogInputSettings.InputGain inputGain)
            {
                return inputGain switch
                {
                    WiredAnalogInputSettings.InputGain.V1_8 => "10 V",
                    WiredAnalogInputSettings.InputGain.V1_2 => "5 V",
                    WiredAnalogInputSettings.InputGain.V4 => "1 V",
                    WiredAnalogInputSettings.InputGain.V32 => "0.1 V",
                    _ => "Unknown Range"
                };
            }

            StringBuilder sb = new StringBuilder();
            bool isMicEnabled = _analogInputSettings.mChannelSettings == WiredAnalogInputSettings.NumberOfChannelsAndSampleRate.FIRST_CHANNEL_48kHz &&
                                _analogInputSettings.mInputMux[0] == WiredAnalogInputSettings.InputMux.CHANNEL_2;
            // The port label depends on the same microphone test used in SetAnalogInputChannel.
            var nodeName = isMicEnabled ? "Micrphone" : "DSUB-15";

            sb.AppendLine($"Current Analog Input Settings: {_analogInputSettings.mChannelSettings}, Port: {nodeName}");

            // Loops over the configured channel count, so slots beyond it are not reported.
            for (int i = 0; i < (byte)_analogInputSettings.mChannelSettings; i++)
            {
                var analogRange = isMicEnabled ? getMicRange(_analogInputSettings.mInputGain[i]) : getAnalogRange(_analogInputSettings.mInputGain[i]);
                sb.AppendLine($" --- Channel {i + 1}: Name: {analogChannelNames[i]}, Range: {analogRange}");
            }

            return sb.ToString();
        }

        public bool HasAnalogInputsConfigured()
        {
            // Requires a Centro receiver and a nonzero staged channel count. The type check can
            // throw when no RF info exists.
            return GetTrignoReceiverType() == TRIGNO_TYPE.CENTRO && (byte)_analogInputSettings.mChannelSettings != 0;
        }

        /// <summary>
        /// Adds the component to the simulated manager directly, so LoadDataSource must have set
        /// SimPipeline first.
        /// </summary>
        public void AddSimComponent(SensorSim component)
        {
            SimPipeline.TrignoSimulatedManager.AddComponent(component);
        }

        /// <summary>
        /// Scans RF only. The analog settings are applied afterwards even when the scan was
        /// refused.
        /// </summary>
        public async Task scanSensorsAsync()
        {
            await scanSensorsAsyncHelper(false, false);
            ApplyAnalogInputSettings();
        }

        /// <summary>
        /// Also configures any connected Link for ANT or BLE before scanning, then applies the
        /// analog settings.
        /// </summary>
        public async Task ScanSensorsAsync(bool scanLinkViaANT, string[] devicesToScanFor = null)
        {
            await scanSensorsAsyncHelper(true, scanLinkViaANT, devicesToScanFor);
            ApplyAnalogInputSettings();
        }

        public string[] GetLinkDeviceNames(bool useANT)
        {
            // Returns the names that ParseANTDevices or ParseBLEDevices accept, in dictionary
            // order.
            return useANT ? ANT_DEVICE_NAMES.Keys.ToArray() : BLE_DEVICE_NAMES.Keys.ToArray();
        }

        /// <summary>
        /// Makes sure the pipeline can scan, configures Link only when one is connected and
        /// requested, runs the scan, and then rebuilds the sample buffers for the sensors found.
        /// </summary>
        private async Task scanSensorsAsyncHelper(bool useLink, bool scanLinkViaANT, string[] devicesToScanFor = null)
        {
            if (!await ReadyPipelineForScan())
            {
                return;
            }

            Console.WriteLine("Scanning...");

            if (IsLinkConnected() && useLink)
            {
                ConfigureLink(scanLinkViaANT, devicesToScanFor);
            }

            await RFPipeline.Scan();
            // Rebuilding after the scan gives every scanned channel an empty list before any data
            // arrives.
            ResetDataBuffers();

            Console.WriteLine($"Aero: Scan Complete! {GetScannedSensorCount()} sensors found.");
        }

        /// <summary>
        /// Off and Connected can scan as they are. Armed is disarmed first, and the scan waits for
        /// that disarm. Every other state refuses the scan.
        /// </summary>
        private async Task<bool> ReadyPipelineForScan()
        {
            // Throws before any state is read when BaseConnect has not succeeded.
            CheckValidated();

            // May block for up to 2 seconds when the pipeline reports Finished.
            var state = GetPipelineState();

            if (state != Pipeline.ProcessState.Off && state != Pipeline.ProcessState.Connected)
            {
                if (state == Pipeline.ProcessState.Armed)
                {
                    Console.WriteLine("Aero Warning: Pipeline state transitioning from Armed to Connected (to initiate the scan)");
                    await ResetPipeline();
                    return true;
                }
            }
            else { return true; }

            // The state is read again for this message, so it may differ from the one tested
            // above.
            Console.WriteLine($"Aero Warning: SolmeLix pipeline cannot scan while in {GetPipelineState()} state.");
            return false;

        }

        /// <summary>
        /// Empties both buffers and adds an empty list for every channel of every component in
        /// sensorList. Add throws if two channels share an Id.
        /// </summary>
        private void ResetDataBuffers()
        {
            _sensorData.Clear();
            _sensorYTData.Clear();

            foreach (Component component in sensorList.GetComponents())
            {
                foreach (Channel channel in component.Chans)
                {
                    _sensorData.Add(channel.Id, new List<double>());
                    _sensorYTData.Add(channel.Id, new List<(double, double)>());
                }
            }
        }

        /// <summary>
        /// selectSensor is async void, so selections may still be running when this returns. The
        /// result reflects whether sensorList holds any keys, not whether selection succeeded.
        /// </summary>
        public bool SelectAllSensors()
        {
            for (int i = 0; i < sensorList.GetSensorCount(); i++)
            {
                selectSensor(i);
            }
            return sensorList.getKeys().Length != 0;
        }

        public string[] ListSensors()
        {
            // Each entry has the form "(pair number) friendly name", for example "(3) name".
            return sensorList.GetComponents().Select(c => $"({sensorList.GetSensorPairNumber(c)}) {c.FriendlyName}").ToArray();
        }

        public int GetScannedSensorCount()
        {
            return sensorList.GetSensorCount();
        }

        /// <summary>
        /// Validates the index first, then returns the mode names that sensorList reports for that
        /// sensor.
        /// </summary>
        public string[] ListSensorModes(int selectedSensor)
        {
            CheckSensorIndex(selectedSensor);
            
            return sensorList.GetSensorModes(selectedSensor);
        }

        public string GetCurrentSensorMode(int selectedSensor)
        {
            CheckSensorIndex(selectedSensor);

            return sensorList.GetCurrentSensorMode(selectedSensor);
        }

        public SensorTrignoRf[] GetTrignoRfSensors()
        {
            return sensorList.getValues();
        }

        /// <summary>
        /// Get the wrapped base class for all sensors
        /// </summary>
        /// <returns>Array of all components</returns>
        public Component[] GetSensors()
        {
            return sensorList.GetComponents();
        }

        /// <summary>
        /// Indexes the RF sensor array with the same index used for the full sensor list.
        /// </summary>
        public SensorTrignoRf ListSensorObj(int selectedSensor)
        {
            CheckSensorIndex(selectedSensor, true);
            return sensorList.getValues()[selectedSensor];
        }

        public Dictionary<string, string>[] GetSensorChannelInfo(int selectedSensor)
        {
            CheckSensorIndex(selectedSensor);
            // Returns one dictionary per channel of the chosen sensor, as built by sensorList.
            return sensorList.GetSensorChannels(selectedSensor);
        }

        public async Task<bool> pairSensors()
        {
            // -1 is passed through as the pair number to AddTrignoComponent.
            return await pairSensors(-1);
        }

        /// <summary>
        /// A new token is created and pairing is raised before waiting for the semaphore. Pairing
        /// is attempted only while the component count is within the slot limit. Exceptions are
        /// logged and produce false, and the finally block always clears pairing and releases the
        /// semaphore.
        /// </summary>
        public async Task<bool> pairSensors(int pairnumber)
        {

            _tokenSource = new CancellationTokenSource();
            pairing = true;
            await PipelineMutex.WaitAsync();
            try
            {
                var trigManager = RFPipeline.TrignoRfManager;

                // The test uses <=, so with 16 slots and 16 components pairing is still attempted.
                if (trigManager.Components.Count() <= trigManager.SupportedNumberOfSlots())
                {
                    return await trigManager.AddTrignoComponent(_tokenSource.Token, pairnumber, true, -1);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                pairing = false;
                PipelineMutex.Release();
            }
            return false;
        }

        public async Task cancelPair()
        {

            // Cancelling the token makes the running AddTrignoComponent call end. Taking and
            // releasing the semaphore then waits until pairSensors has left its finally block.
            _tokenSource?.Cancel();
            await PipelineMutex.WaitAsync();
            PipelineMutex.Release();
            pairing = false;
            Console.WriteLine("Aero: Pairing Canceled");
        }

        // This fuction returns the pair number of the selected sensor, as is used for SWITCHING sensors
        public int GetSensorPairNumber(int selectedSensor)
        {
            // No index check here, so the index goes straight to sensorList.GetComponent.
            return sensorList.GetSensorPairNumber(sensorList.GetComponent(selectedSensor));
        }

        /// <summary>
        /// Checks validation and the index, records the component Id, then selects it through the
        /// manager that matches its type.
        /// </summary>
        public async void selectSensor(int num)
        {
            CheckValidated();
            CheckSensorIndex(num);
            var component = sensorList.GetComponent(num);
            SelectedSensor = component.Id;
            // Sensors that are already Allocated are not selected again. The selection is async
            // void and is not awaited. Link sensors go to the Link manager, which holds them.
            if (component.State != SelectionState.Allocated)
            {
                await (component is SensorTrignoLink ? RFPipeline.TrignoLinkManager : (IManager)RFPipeline.TrignoRfManager).SelectComponentAsync(component);
            }
        }

        /// <summary>
        /// Validate user-provided index is in bounds
        /// </summary>
        /// <param name="index">The user-provided index</param>
        /// <param name="mustBeRFSensor">If true, passing an index of a trigno link sensors will throw an error</param>
        private void CheckSensorIndex(int index, bool mustBeRFSensor = false)
        {
            // With 3 sensors, valid indices are 0 to 2. Indices at or above the RF count belong to
            // Link sensors, so RF sensors come first in the list. The last branch only writes a
            // message and returns without throwing.
            int numSensors = sensorList.GetSensorCount();

            if (numSensors == 0)
            {
                Console.WriteLine($"Aero ERROR: tried to get sensor with invalid index. " +
                                  $"Provided: {index}. No sensors are connected. " +
                                  $"Please scan a sensor to continue");
                throw new PipelineException();
            }

            if (index >= numSensors || index < 0)
            {
                Console.WriteLine($"Aero ERROR: tried to get sensor with invalid index. " +
                                  $"Provided: {index}. Only {numSensors} sensors are connected. " +
                                  $"Please select a value in the range [0, {numSensors - 1}]");
                throw new PipelineException();
            }

            if (index >= sensorList.GetRFSensorCount() & mustBeRFSensor)
            {
                Console.Write($"Aero ERROR. Tried to get an RF sensor with index {index}, which belongs to a Trigno Link sensor!");
            }
        }

        /// <summary>
        /// Activates RF alone, or RF plus Link when a Link is connected, after checking validation.
        /// </summary>
        private void EnableDataSources()
        {
            CheckValidated();
            if (IsLinkConnected())
            {
                RFPipeline.SetActiveDataSources(new List<SourceType>() { SourceType.TRIGNO_RF, SourceType.TRIGNO_LINK });
            }
            else
            {
                RFPipeline.SetActiveDataSources(new List<SourceType>() { SourceType.TRIGNO_RF });
            }
        }

        /// <summary>
        /// Called by scan, select and configure, so each of them throws PipelineException before
        /// touching the pipeline on an unconnected instance.
        /// </summary>
        private void CheckValidated()
        {
            if (!isValidated)
            {
                Console.WriteLine("Aero ERROR: Base is not validated! Make sure your key/license strings are correct");
                throw new PipelineException();
            }
        }

        /// <summary>
        /// A null scanViaANT reuses the mode of link 0. Only the list for the chosen mode is filled
        /// and the other stays empty. Both lists and the mode are then written to every link.
        /// </summary>
        private void ConfigureLink(bool? scanViaANT = null, string[] devicesToScanFor = null)
        {
            List<SensorTrignoLinkANT.ANT_DEVICE_TYPE> ANT_devices = new List<SensorTrignoLinkANT.ANT_DEVICE_TYPE>();
            List<SensorTrignoLinkBT.BT_DEVICE_TYPE> BLE_devices = new List<SensorTrignoLinkBT.BT_DEVICE_TYPE>();
            TrignoConfiguration.LINK_TRANSMISSION_MODE linkMode;
            
            if (!scanViaANT.HasValue)
            {
                linkMode = RFPipeline.TrignoLinkManager.GetLinkMode(0);
                Console.WriteLine("Aero Warning: Link Mode not explicitly assigned to Bluetooth or ANT. Defaulting to last used value: " + linkMode.ToString());
            }
            else
            {
                linkMode = scanViaANT.Value ? TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT : TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE;
            }

            if (linkMode == TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT)
            {
                ANT_devices = ParseANTDevices(devicesToScanFor);
            }
            else
            {
                BLE_devices = ParseBLEDevices(devicesToScanFor);
            }

            for (int link_num = 0; link_num < RFPipeline.TrignoLinkManager.LinkCount(); link_num++)
            {
                RFPipeline.TrignoLinkManager.SetANTDevices(link_num, ANT_devices.ToArray());
                RFPipeline.TrignoLinkManager.SetBTDevices(link_num, BLE_devices.ToArray());
                RFPipeline.TrignoLinkManager.SetLinkMode(link_num, linkMode);
            }
        }

        /// <summary>
        /// A null or empty input selects every ANT device. Otherwise names are matched exactly and
        /// case-sensitively; unknown names are warned about and skipped, and duplicates collapse.
        /// ["Moxy", "Moxy", "Foo"] gives [MOXY] with one warning. If no name matches, the list is
        /// empty.
        /// </summary>
        private List<SensorTrignoLinkANT.ANT_DEVICE_TYPE> ParseANTDevices(string[] ANTDevices)
        { 
            if (ANTDevices == null || ANTDevices.Length == 0)
            {
                Console.WriteLine("Aero Warning: Devices to scan for weren't specified, scanning for all ANT devices.");
                return ANT_DEVICE_NAMES.Values.ToList();
            }

            ISet<SensorTrignoLinkANT.ANT_DEVICE_TYPE> relevantANTDevices = new HashSet<SensorTrignoLinkANT.ANT_DEVICE_TYPE>();
            foreach (string deviceToScanFor in ANTDevices)
            {
                if (ANT_DEVICE_NAMES.TryGetValue(deviceToScanFor, out SensorTrignoLinkANT.ANT_DEVICE_TYPE device))
                {
                    relevantANTDevices.Add(device);
                }
                else
                {
                    Console.WriteLine(@"Aero Warning: ""{0}"" is not a valid ANT device type.", deviceToScanFor);
                }
            }

            return relevantANTDevices.ToList();
        }

        /// <summary>
        /// Same rules as ParseANTDevices, using the BLE name table.
        /// </summary>
        private List<SensorTrignoLinkBT.BT_DEVICE_TYPE> ParseBLEDevices(string[] BLEDevices)
        {
            if (BLEDevices == null || BLEDevices.Length == 0)
            {
                Console.WriteLine("Aero Warning: Devices to scan for weren't specified, scanning for all BLE devices.");
                return BLE_DEVICE_NAMES.Values.ToList();
            }

            ISet<SensorTrignoLinkBT.BT_DEVICE_TYPE> relevantBluetoothDevices = new HashSet<SensorTrignoLinkBT.BT_DEVICE_TYPE>();
            foreach (string deviceToScanFor in BLEDevices)
            {
                if (BLE_DEVICE_NAMES.TryGetValue(deviceToScanFor, out SensorTrignoLinkBT.BT_DEVICE_TYPE device))
                {
                    relevantBluetoothDevices.Add(device);
                }
                else
                {
                    Console.WriteLine(@"Aero Warning: ""{0}"" is not a valid BLE device type.", deviceToScanFor);
                }
            }

            return relevantBluetoothDevices.ToList();
        }

        /// <summary>
        /// Accepted BLE names. The same device can have a different name in the ANT table, such as
        /// "Heart Rate Strap" here and "Heart Rate" there.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, SensorTrignoLinkBT.BT_DEVICE_TYPE> BLE_DEVICE_NAMES =
            new Dictionary<string, SensorTrignoLinkBT.BT_DEVICE_TYPE>()
        {
            {"Moxy", SensorTrignoLinkBT.BT_DEVICE_TYPE.MOXY},
            {"Dynamometer", SensorTrignoLinkBT.BT_DEVICE_TYPE.DYNAMOMETER},
            {"VO2", SensorTrignoLinkBT.BT_DEVICE_TYPE.VO2_MASK},
            {"Heart Rate Strap", SensorTrignoLinkBT.BT_DEVICE_TYPE.HEART_RATE_STRAP},
            {"Speed & Cadence", SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR},
            {"Cadence", SensorTrignoLinkBT.BT_DEVICE_TYPE.CADENCE_SENSOR},
            {"Speed", SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_SENSOR}
        };

        /// <summary>
        /// Accepted ANT names, used by ParseANTDevices and by GetLinkDeviceNames(true).
        /// </summary>
        private static readonly IReadOnlyDictionary<string, SensorTrignoLinkANT.ANT_DEVICE_TYPE> ANT_DEVICE_NAMES =
            new Dictionary<string, SensorTrignoLinkANT.ANT_DEVICE_TYPE>()
        {
            {"Bike Ergometer", SensorTrignoLinkANT.ANT_DEVICE_TYPE.BIKE_POWER},
            {"Moxy", SensorTrignoLinkANT.ANT_DEVICE_TYPE.MOXY},
            {"Heart Rate", SensorTrignoLinkANT.ANT_DEVICE_TYPE.HEART_RATE_STRAP},
            {"Speed & Cadence", SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR},
            {"Cadence", SensorTrignoLinkANT.ANT_DEVICE_TYPE.CADENCE_SENSOR},
            {"Speed", SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_SENSOR}
        };

        /// <summary>
        /// Maps a unit name to the Units enum by exact, case-sensitive match. "DEG_S" and "DEGS"
        /// are separate cases, and any other string gives UNKNOWN.
        /// </summary>
        internal Units GetAPIUnit(string units)
        {
            switch (units)
            {
                case "VOLTS":
                    return Units.VOLTS;
                case "MILLIVOLTS":
                    return Units.MILLIVOLTS;
                case "G":
                    return Units.G;
                case "MICROTESLA":
                    return Units.MICROTESLA;
                case "DEG_S":
                    return Units.DEG_S;
                case "DEGS":
                    return Units.DEGS;
                case "Quaternion":
                    return Units.Quaternion;
                case "QuaternionAccuracy":
                    return Units.QuaternionAccuracy;
                case "Orientation":
                    return Units.Orientation;
                case "OrientationAccuracy":
                    return Units.OrientationAccuracy;
                case "Hz":
                    return Units.Hz;
                default:
                    return Units.UNKNOWN;
            }
        }

        /// <summary>
        /// Classifies by the first space-separated word of the name, so "ACC X" gives ACC. A null
        /// name throws.
        /// </summary>
        internal ChannelTypes GetChannelTypes(string internalName)
        {
            string[] words = internalName.Split(' ');
            switch (words[0])
            {
                case "ACC":
                    return ChannelTypes.ACC;
                case "ACCURACY":
                    return ChannelTypes.ACCURACY;
                case "ANALOG":
                    return ChannelTypes.ANALOG;
                case "ArithmeticMean":
                    return ChannelTypes.ArithmeticMean;
                case "Debug":
                    return ChannelTypes.Debug;
                // This guarded case comes before plain "EMG", so "EMG RMS" maps to RMS while "EMG"
                // alone maps to EMG.
                case "EMG" when (words.Length > 1 && words[1] == "RMS"):
                case "RMS":
                    return ChannelTypes.RMS;
                case "EMG":
                    return ChannelTypes.EMG;
                case "GYRO":
                    return ChannelTypes.GYRO;
                case "MAG":
                    return ChannelTypes.MAG;
                case "MedianFrequency":
                    return ChannelTypes.MedianFrequency;
                case "ORIENTATION":
                    return ChannelTypes.ORIENTATION;
                case "SkinCheck":
                    return ChannelTypes.SkinCheck;
                case "UNKNOWN":
                default:
                    return ChannelTypes.UNKNOWN;
            }
        }
    }
}
