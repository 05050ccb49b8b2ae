/*
 * Drives data collection over one or more data sources through a Stateless state machine. The
 * states run Off → Connected (Scan) → InputsConfigured → OutputsConfigured → Armed → Running →
 * Finished, and Finished returns to Armed after each run. The constructor probes attached hardware
 * to fill mDataSources and mConfigurations, then builds the state machine and the transform
 * manager. Callers must Scan, apply input configurations, apply output configurations (which also
 * arms the pipeline), and then Start. Each public command checks CanFire first and returns false
 * on a bad transition. During a run every active source writes frames into one shared
 * BlockingCollection, and a Consumer drains it and reports through CollectionDataReady and
 * CollectionComplete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolmeLix.Channels.Simulated;
using System.Threading.Tasks;
using SolmeLix.Components.Simulated;
using SolmeLix.Components;
using SolmeLix.Configurations;
using SolmeLix.Configurations.DataSource;
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Exceptions;
using SolmeLix.Frames;
using SolmeLix.LocalMemory;
using SolmeLix.LocalMemory.Configuration.Trigger;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.LocalMemory.Settings;
using SolmeLix.LocalMemory.Triggers;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;
using SolmeLix.Utils.Trigno;
using static SolmeLix.Utils.TrignoConfiguration;
using Plugin.BLE.Abstractions.Contracts;
using Stateless;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.LocalMemory.BaseMemory;
using SolmeLix.Utils.Trigno.MemoryManager;
using SolmeLix.Contracts;
using SolmeLix.Licensing;

namespace SolmeLix.Pipelines;

public sealed class Pipeline
{
    /// <summary>
    /// Triggers for mPipelineState. Arm is fired only by OnArm, and Timeout only by
    /// RaiseConsumerComplete when the consumer finishes by itself; no public method fires either
    /// directly.
    /// </summary>
    internal enum Command
    {
        Scan,
        InfoMode,
        StopInfoMode,
        Disarm,
        ArmInputConfig,
        ArmOutputConfig,
        Arm,
        Start,
        Stop,
        Timeout
    }

    public enum ProcessState
    {
        Off,
        Connected,
        InputsConfigured,
        OutputsConfigured,
        Armed,
        Running,
        Finished
    }

    private double _runTime;
    private double _userStreamDelay;

    /// <summary>
    /// Created fresh in each OnRun with a timeout of twice RunTime and shared by every reader task
    /// and the consumer. OnFinish and OnDisconnect cancel it.
    /// </summary>
    private CancellationTokenSource cts;
    /// <summary>
    /// Recreated for each run: readers add frames and the consumer takes them. OnFinish checks
    /// IsAddingCompleted before cancelling.
    /// </summary>
    private BlockingCollection<FwFrame> mFrameQueue;
    internal ILocalMemory mLocalMemory;
    /// <summary>
    /// Keyed by source type and filled once in InitDataSource, which may also remove the RF entry
    /// again when it has no devices.
    /// </summary>
    internal Dictionary<SourceType, DataSource> mDataSources;
    /// <summary>
    /// Subset of the mDataSources keys that configuration, info mode, unconfigure and runs act on.
    /// An empty list means nothing has been chosen yet: ApplyInputConfigurations then uses the
    /// configured source, and OnRun falls back to every source.
    /// </summary>
    private List<SourceType> mActiveSources;
    /// <summary>
    /// Last configuration stored per source type. InitDataSource and OnUnconfigure fill it with a
    /// fresh default of each type.
    /// </summary>
    private Dictionary<SourceType, DataSourceConfig> mConfigurations;
    internal TransformManager mTransformManager;
    private Consumer mConsumer;

    private StateMachine<ProcessState, Command> mPipelineState;
    internal IFileThing mFileThing;

    /// <summary>
    /// Set by OnFinish so that RaiseConsumerComplete treats the consumer's completion as caused by
    /// Stop and does not fire Timeout. RaiseConsumerComplete clears it again.
    /// </summary>
    private bool mIsStopFromOutside;

    /// <summary>
    /// The device passed to the constructor. It supplies the license data and the
    /// PipelineIdentifier given to data sources and the consumer.
    /// </summary>
    private readonly IEvrelixDevice mDeviceType;

    #region Properties


    public ProcessState CurrentState => mPipelineState.State;

    /// <summary>
    /// Builds a new dictionary on every read that holds only the RF and Link info. Bluetooth and
    /// simulated sources are never included.
    /// </summary>
    public Dictionary<SourceType, List<Dictionary<string, string>>> DataSourceInfo
    {
        get
        {
            var temp = new Dictionary<SourceType, List<Dictionary<string, string>>>();
            if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
                temp.Add(SourceType.TRIGNO_RF, mDataSources[SourceType.TRIGNO_RF].Info);
            if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
                temp.Add(SourceType.TRIGNO_LINK, mDataSources[SourceType.TRIGNO_LINK].Info);
            return temp;
        }
    }

    public ITransformManager TransformManager => mTransformManager;

    /// <summary>
    /// Throws PipelineException when no RF source exists, as do the Link, BT and simulated
    /// properties below for their types. The as cast yields null if the stored source is not of the
    /// named type.
    /// </summary>
    public ITrignoRfManager TrignoRfManager
    {
        get
        {
            if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
                return mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource;
            else
                throw new PipelineException("Error, no RF subsystem found");
        }
    }
    public ITrignoLinkManager TrignoLinkManager
    {
        get
        {
            if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
                return mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource;
            else
                throw new PipelineException("Error, no Trigno Link subsystem found");
        }
    }

    public ITrignoBtManager TrignoBtManager
    {
        get
        {
            if (mDataSources.ContainsKey(SourceType.TRIGNO_BT))
                return mDataSources[SourceType.TRIGNO_BT] as TrignoBtDataSource;
            else
                throw new PipelineException("Error, no BT subsystem found");
        }
    }

    public ITrignoSimulatedManager TrignoSimulatedManager
    {
        get
        {
            if (mDataSources.ContainsKey(SourceType.SIMULATED))
                return mDataSources[SourceType.SIMULATED] as SimulatedDataSource;
            else
                throw new PipelineException("Error, no simulated subsystem found");
        }
    }

    /// <summary>
    /// Any value whose product with 2000 exceeds int.MaxValue is replaced by 1073741, which is
    /// 2147483647 / 2000 = 1073741.8 rounded down. The factor 2000 matches OnRun's cancellation
    /// timeout of RunTime * 1000 * 2 milliseconds.
    /// </summary>
    public double RunTime
    {
        //FieldHelp Desc = "Set the amount of time the Construct (device) will run for in seconds
        get => _runTime;
        set
        {
            if (value * 2000 <= int.MaxValue)
                this._runTime = value;
            else this._runTime = 1073741;
        }
    }

    /// <summary>
    /// Read only in OnRun. A positive value is added to RunTime in place of APIStreamDelay.
    /// </summary>
    public double UserStreamDelay
    {
        //FieldHelp Desc = "Set the amount of additional time (in seconds) for data to stream beyond the API streaming time (measured in seconds - 2 decimal places). The API has a forced default additional streaming time, while this value is instead set to 0, otherwise this value must be set."
        //FieldHelp Example = "To use the API's default additional streaming time i.e API default = 'user defined time + 4 seconds', leave this value set to '0' seconds."
        //FieldHelp Example = "To stream an additional second of data beyond the API's default time i.e API default = 'user defined time + 5 seconds', set this value to '1' second."
        get => _userStreamDelay;
        set => _userStreamDelay = value;
    }

    #endregion

    #region Events

    /// <summary>
    /// Each event starts with an empty delegate, so raising it without subscribers never hits null.
    /// </summary>
    public event EventHandler<CollectionStartedEvent> CollectionStarted = delegate { };
    public event EventHandler<CollectionCompleteEvent> CollectionComplete = delegate { };
    public event EventHandler<ComponentDataReadyEventArgs> CollectionDataReady = delegate { };
    public event EventHandler<ScanCompletedEvent> PipelineScanCompleted = delegate { };

    #endregion

    /// <summary>
    /// Extra seconds that OnRun adds to RunTime when UserStreamDelay is not positive.
    /// </summary>
    private double APIStreamDelay = 4.00;

    #region test functions controllers

    /// <summary>
    /// Sizes a simulated run to its SHPF data. frames is the DataFrames length of the last SHPF
    /// channel found across all simulated components, and calcTime = round(frames * mInterval, 4) /
    /// 1000; for example 2000 frames at an interval of 0.5 give 1000 / 1000 = 1. Timestamps are
    /// registered and SHPFTimeOut is set even when no SHPF channel exists. In that case calcTime is
    /// 0, the simulation time is left unchanged and false is returned. Throws through
    /// TrignoSimulatedManager when no simulated source exists.
    /// </summary>
    public bool TimeoutWithSHPF(ushort startOffset = 0, ushort stopOffset = 0)
    {
        var frames = 0;

        foreach (var component in TrignoSimulatedManager.Components)
            foreach (var channel in component.SimChannels)
                if (channel.SignalType == SignalType.SHPF) frames = channel.DataFrames.Length;

        var calcTime = Math.Round(frames * SimulatedDataSource.mInterval, 4) / 1000;

        TimeAlignmentUtility.RegisterSimulatedTimestamps(frames - 1, startOffset, stopOffset);
        ((SimDsConfig)mConfigurations[SourceType.SIMULATED]).SHPFTimeOut = true;

        if (calcTime > 0)
        {
            ((SimDsConfig)mConfigurations[SourceType.SIMULATED]).SimulationTime = calcTime;
            RunTime = calcTime;
            return true;
        }

        return false;
    }

    #endregion

    #region Active Data Sources

    /// <summary>
    /// Returns the pipeline's own list object, not a copy. The Set methods clear that object before
    /// assigning a new one, so a list obtained earlier ends up empty.
    /// </summary>
    public List<SourceType> GetActiveDataSources()
    {
        return mActiveSources;
    }

    /// <summary>
    /// Allowed only in Off or Connected. Keeps the requested types that exist in mDataSources, in
    /// dictionary key order, so unknown types are dropped silently and duplicate requests collapse
    /// to one entry.
    /// </summary>
    public void SetActiveDataSources(List<SourceType> sources)
    {
        if (CurrentState != ProcessState.Off && CurrentState != ProcessState.Connected)
            throw new PipelineException("Error: Cannot change Active Datasources while the pipeline is configured. Please disarm before retrying.");

        mActiveSources.Clear();
        mActiveSources = mDataSources.Keys.Where(x => sources.Contains(x)).ToList();
    }

    /// <summary>
    /// An unknown type leaves no active source. ApplyInputConfigurations or OnRun then choose the
    /// sources later.
    /// </summary>
    public void SetActiveDataSources(SourceType source)
    {
        if (CurrentState != ProcessState.Off && CurrentState != ProcessState.Connected)
            throw new PipelineException("Error: Cannot change Active Datasources while the pipeline is configured. Please disarm before retrying.");

        mActiveSources.Clear();
        mActiveSources = mDataSources.ContainsKey(source) ? new List<SourceType> { source } : new List<SourceType>();
    }

    public SourceType[] GetDataSourceTypes()
    {
        return mDataSources.Keys.ToArray();
    }

    #endregion

    #region Piepline Controller

    /// <summary>
    /// The order matters: InitDataSource needs mLocalMemory for storage managers and settings, and
    /// it creates mActiveSources. Any init step that returns false aborts construction with
    /// PipelineException. Hardware probing here can block for seconds for each Link port.
    /// </summary>
    internal Pipeline(IEvrelixDevice dev, string localMemoryOverride, bool baseMemoryReadOnly = false)
    {
        mLocalMemory = new LocalMemory.LocalMemory(localMemoryOverride, baseMemoryReadOnly);
        mDataSources = new Dictionary<SourceType, DataSource>();
        mConfigurations = new Dictionary<SourceType, DataSourceConfig>();

        mDeviceType = dev;

        if (!InitDataSource(dev)) throw new PipelineException("Error in DataSource Initialization...");
        if (!InitStateMachine()) throw new PipelineException("Error in State Machine Initialization...");
        if (!InitTransformManager()) throw new PipelineException("Error in Transform Manager Initialization...");
    }

    internal bool VerifyLicense()
    {
        return Licensing.Licensing.VerifyLicense(mDeviceType.License, mDeviceType.Key);
    }

    public void SetFileInterface(IFileThing thing)
    {
        thing = stuff;
    }

    /// <summary>
    /// Stateless throws on an unpermitted trigger, so every command checks here first. An invalid
    /// call is logged and the command returns false instead of throwing.
    /// </summary>
    private bool FoundBadTransition(Command cmd)
    {
        if (!mPipelineState.CanFire(cmd))
        {
            ApiTrace.Message($"Error, cannot transition from {mPipelineState.State} via {cmd} command");
            return true;
        }

        return false;
    }

    #region Pipeline Commands

    /// <summary>
    /// Permitted from Off, and from Connected as a re-entry, so each rescan runs OnConnect again.
    /// </summary>
    public async Task<bool> Scan()
    {
        if (FoundBadTransition(Command.Scan)) return false;

        await mPipelineState.FireAsync(Command.Scan);

        return true;
    }

    /// <summary>
    /// Permitted only in Connected, where InfoMode re-enters the state and runs
    /// StartInformationMode on the active sources.
    /// </summary>
    public async Task<bool> StartInformationStream()
    {
        if (FoundBadTransition(Command.InfoMode)) return false;

        await mPipelineState.FireAsync(Command.InfoMode);

        return true;
    }

    public async Task<bool> StopInformationStream()
    {
        if (FoundBadTransition(Command.StopInfoMode)) return false;

        await mPipelineState.FireAsync(Command.StopInfoMode);

        return true;
    }

    /// <summary>
    /// Permitted from InputsConfigured, OutputsConfigured and Armed, but not from Connected,
    /// Running or Finished. Entering Connected through Disarm runs OnUnconfigure.
    /// </summary>
    public async Task<bool> DisarmPipeline()
    {
        if (FoundBadTransition(Command.Disarm)) return false;

        await mPipelineState.FireAsync(Command.Disarm);

        return true;
    }

    /// <summary>
    /// The state check comes before the runtime check, so an invalid state returns false while a
    /// runtime of zero or less throws. OnRun is an async void entry action, so this await finishes
    /// once OnRun reaches its first await, not when collection ends; CollectionComplete reports the
    /// end.
    /// </summary>
    public async Task<bool> Start()
    {
        //Will not start if in an invalid state or the run time is zero or less.
        if (FoundBadTransition(Command.Start)) return false;

        if (RunTime <= 0)
            throw new PipelineException("Error: Cannot Start Collection with a runtime of Zero or less...");

        await mPipelineState.FireAsync(Command.Start);

        return true;
    }

    /// <summary>
    /// Permitted only in Running. It moves the pipeline to Finished and runs OnFinish.
    /// </summary>
    public async Task<bool> Stop()
    {
        //Will not stop if in an invalid state.
        if (FoundBadTransition(Command.Stop)) return false;

        await mPipelineState.FireAsync(Command.Stop);

        return true;
    }

    #endregion

    #region configuration

    public TriggerStorage LocalTriggerMemory => mLocalMemory.Trigger;
    public ISettings MemorySettings => mLocalMemory.Settings.Settings;


    /// <summary>
    /// Chooses a default configuration from the sources present, checking RF, then Link, then
    /// Bluetooth, then simulated, and passes it to the overload below. Only the first present type
    /// is configured, so with RF and Link both present only RF gets a config here. Returns false
    /// when none of these sources exists.
    /// </summary>
    public bool ApplyInputConfigurations()
    { 
        if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
        {
            // Centro bases take their trigger setup from the stored trigger memory. The start and
            // stop input flags are applied after SetCentroTrigger.
            if (mDataSources[SourceType.TRIGNO_RF] is TrignoCentroDataSource)
            {
                //get analog trigger information
                var triggerConfig = LocalTriggerMemory.Read();

                //build datasource configuration
                var dsconfig = new TrignoDsConfig();
                dsconfig.SetCentroTrigger(triggerConfig.InputTrigger, triggerConfig.StartOutputTrigger, triggerConfig.StopOutputTrigger, triggerConfig.IsEventButton1Enabled, triggerConfig.IsEventButton2Enabled, triggerConfig.BeaconSync);
                dsconfig.Trigger.SetStart(triggerConfig.IsStartInputTriggerEnabled);
                dsconfig.Trigger.SetStop(triggerConfig.IsStopInputTriggerEnabled);

                return ApplyInputConfigurations(dsconfig);
            }
            else
            {
                // Other RF bases get a legacy trigger with all three flags false.
                var dsconfig = new TrignoDsConfig();
                dsconfig.SetLegacyTrigger(false, false, false);
                return ApplyInputConfigurations(dsconfig);
            }
        }
        //bluetooth datasources
        else if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
            return ApplyInputConfigurations(new LinkDsConfig());
        else if (mDataSources.ContainsKey(SourceType.TRIGNO_BT))
            return ApplyInputConfigurations(new BTDsConfig());

        //simulated
        return mDataSources.ContainsKey(SourceType.SIMULATED) && ApplyInputConfigurations(new SimDsConfig());
    }
    /// <summary>
    /// Maps the config type to a present source. An UNDEFINED or unknown type, or a type whose
    /// source is absent, leaves typeToApply UNDEFINED, so the method returns false without changing
    /// state.
    /// </summary>
    public bool ApplyInputConfigurations(DataSourceConfig dsConfig)
    {
        if (FoundBadTransition(Command.ArmInputConfig))
            return false;

        var typeToApply = SourceType.UNDEFINED;
        switch (dsConfig.Type)
        {
            case ConfigType.UNDEFINED:
            default:
                if (mDataSources.ContainsKey(SourceType.UNDEFINED))
                    typeToApply = SourceType.UNDEFINED;
                break;
            case ConfigType.Simulated:
                if (mDataSources.ContainsKey(SourceType.SIMULATED))
                    typeToApply = SourceType.SIMULATED;
                break;
            case ConfigType.TrignoRf:
                if (mDataSources.ContainsKey(SourceType.TRIGNO_RF))
                    typeToApply = SourceType.TRIGNO_RF;
                break;
            case ConfigType.TrignoLink:
                if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
                    typeToApply = SourceType.TRIGNO_LINK;
                break;
            case ConfigType.TrignoBle:
                if (mDataSources.ContainsKey(SourceType.TRIGNO_BT))
                    typeToApply = SourceType.TRIGNO_BT;
                break;
        }

        if (typeToApply != SourceType.UNDEFINED)
        {
            // The target source needs at least one registered component and at least one component
            // in the Allocated state; otherwise the method logs and returns false.
            if (mDataSources[typeToApply].ComponentRegistry.Values.Count == 0)
            {
                ApiTrace.Message(mDataSources[typeToApply].Name + " Error: no components found to configure in this datasource");
                return false;
            }

            if (mDataSources[typeToApply].ComponentRegistry.Values.Count(x => x.State == SelectionState.Allocated) == 0)
            {
                ApiTrace.Message("Error: no components allocated for " + mDataSources[typeToApply].Name + ", please select a component to continue");
                return false;
            }

            mConfigurations[typeToApply] = dsConfig;

            // If no source has been chosen, the source this configuration belongs to becomes the
            // only active one.
            if (mActiveSources.Count == 0)
            {
                mActiveSources = new List<SourceType> { typeToApply };
            }

            // Each active source receives the stored config for its own DSType, so sources other
            // than typeToApply keep the config they already held. If typeToApply is not active,
            // its new config is stored but not pushed to it.
            foreach (var source in mActiveSources)
                if (mDataSources.ContainsKey(source))
                    mDataSources[source].SetConfiguration(mConfigurations[mDataSources[source].DSType]);

            // This is a synchronous Fire. Entering InputsConfigured runs OnConfigureDataSource and
            // then OnConfigureComponents before true is returned.
            mPipelineState.Fire(Command.ArmInputConfig);

            return true;
        }
        else return false;        
    }

    /// <summary>
    /// When RF is active, the wired analog settings are written to each Centro comm port. This
    /// happens before the transition check, so the settings are sent even when the call then
    /// returns false.
    /// </summary>
    public bool ApplyOutputConfigurations(OutputConfig outConfig)
    {
        //CENTRO ANALOG SETTINGS
        if (mActiveSources.Contains(SourceType.TRIGNO_RF))
            foreach (var source in mDataSources.Values)
                if (source is TrignoCentroDataSource)
                    for (int device = 0; device < (source as TrignoCentroDataSource).mTrignoComms.Length; device++)
                        Utils.TrignoCentro.WiredAnalogInputSettings.SetWiredAnalogChannelConfiguration(ref (source as TrignoCentroDataSource).mTrignoComms[device], (source as TrignoCentroDataSource).mWiredAnalogInputSettings[device]);

        if (FoundBadTransition(Command.ArmOutputConfig))
            return false;

        // The output config is set before firing, so it is in place when the OutputsConfigured
        // entry actions run (OnConfigureTransforms, then OnArm).
        mTransformManager.SetOutputConfig(outConfig);

        // From OutputsConfigured's predecessor this ends in Armed because OnArm fires Arm. From
        // Finished the trigger goes straight to Armed and skips those entry actions, so the
        // transform topology is not regenerated.
        mPipelineState.Fire(Command.ArmOutputConfig);

        return true;
    }

    #endregion

    private IFileThing stuff;

    #region Init Functions

    /// <summary>
    /// Builds persisted system-state storage for RF sensors; isDeprecated selects the older
    /// local-memory model and its serializer. Each call also overwrites the matching storage
    /// reference in mLocalMemory, so the last call of each kind wins.
    /// </summary>
    private DeviceMemoryLocalStorageManager<TrignoSensorInfo> CreateTrignoRfLocalStorageManager(string fileName, bool isDeprecated = false)
    {
        if (!isDeprecated)
        {
            var rfStorageSys = new DeviceSystemStateStorage<TrignoSensorInfoLocalMemory>(mLocalMemory.LocalDirectory, fileName);
            mLocalMemory.TrignoRfSystemState = rfStorageSys;
            return new DeviceMemoryLocalStorageManager<TrignoSensorInfo>(new TrignoSystemStateSerializer(rfStorageSys), MemorySettings);
        }
        else
        {
            var rfStorageSys = new DeviceSystemStateStorage<TrignoSensorInfoLocalMemory_2_0_1>(mLocalMemory.LocalDirectory, fileName);
            mLocalMemory.TrignoRfSystemStateDeprecated = rfStorageSys;
            return new DeviceMemoryLocalStorageManager<TrignoSensorInfo>(new TrignoSystemStateSerializerDeprecated(rfStorageSys), MemorySettings);
        }
            
    }

    /// <summary>
    /// Link counterpart of the RF builder above. It also overwrites TrignoLinkSystemState in
    /// mLocalMemory.
    /// </summary>
    private DeviceMemoryLocalStorageManager<LinkSensorInfo> CreateTrignoLinkLocalStorageManager(string fileName)
    {
        var linkStorageSys = new DeviceSystemStateStorage<LinkSensorInfoLocalMemory>(mLocalMemory.LocalDirectory, fileName);
        mLocalMemory.TrignoLinkSystemState = linkStorageSys;
        return new DeviceMemoryLocalStorageManager<LinkSensorInfo>(new LinkSystemStateSerializer(linkStorageSys), MemorySettings);
    }

    /// <summary>
    /// Counts attached bases first, then keeps only one RF hardware family. With the default CENTRO
    /// priority and at least one Centro, the base station and Lite counts are dropped. With no
    /// Centro, the last branch runs and base stations win over Lites: countR = 1, countL = {3},
    /// countC = {} keeps one base station and no Lite. Link counts are never filtered.
    /// </summary>
    private bool InitDataSource(IEvrelixDevice ds, TRIGNO_TYPE priorityHardware = TRIGNO_TYPE.CENTRO)
    {
        ApiTrace.Message("Initializing new data source(s) . . . ");
        var countR = 0;
        var countL = new int[0];
        var countLink = new int[0];
        var countC = new int[0];
        TrignoLiteSerialComm.ResetDFUDevices();
        BaseComms.CountConnectedBases(ref countR, ref countL, ref countLink, ref countC);

        if (priorityHardware == TRIGNO_TYPE.CENTRO && countC.Count() > 0)
        {
            countR = 0;
            countL = new int[0];
        }
        else if (priorityHardware == TRIGNO_TYPE.BASESTATION && countR > 0)
        {
            countL = new int[0];
            countC = new int[0];
        }
        else if (priorityHardware == TRIGNO_TYPE.LITE && countL.Count() > 0)
        {
            countR = 0;
            countC = new int[0];
        }
        else
        {
            if (countR > 0)
                countL = new int[0];
            if (countC.Count() > 0)
                countR = 0;
        }

        // Only the source types listed by the device are built. UNDEFINED is skipped and any other
        // unlisted value throws ArgumentOutOfRangeException.
        foreach (var t in ds.CurrentSourceTypes)
        {
            switch (t)
            {
                case SourceType.TRIGNO_BT:
                    {
                        mDataSources.Add(t, new TrignoBtDataSource((IAdapter)ds.SourceTemplate, ds.PipelineIdentifier));
                        mConfigurations.Add(t, new BTDsConfig());
                        break;
                    }
                case SourceType.TRIGNO_RF:
                    {
                        ApiTrace.Message("Base memory is '" + (mLocalMemory.Settings.Settings.IsBaseMemoryEnabled ? "ENABLED" : "DISABLED") + "'");
                        // The deprecated base-state storage is created on every RF path and passed
                        // as the second storage manager.
                        var baseStorageManager = CreateTrignoRfLocalStorageManager("system-state.json", true);
                        // Centro takes precedence, then base stations alone. The last branch
                        // places Lite ports after any base stations, which here means Lites only,
                        // since countR is 0. That branch also runs when nothing is attached,
                        // producing an empty port array.
                        if (countC.Length > 0)
                        {
                            var centroComms = new BaseComms[countC.Length];
                            for (int i = 0; i < countC.Length; ++i)
                                centroComms[i] = new BaseComms(i, TRIGNO_TYPE.CENTRO);
                            var centroStorageManager = CreateTrignoRfLocalStorageManager ("centro-system-state.json");
                            mDataSources.Add(t, new TrignoCentroDataSource(centroComms, ds.PipelineIdentifier, centroStorageManager, baseStorageManager));
                            mConfigurations.Add(t, new TrignoDsConfig());
                        }
                        else if (countR > 0)
                        {
                            var baseComms = new BaseComms[countR];
                            for (int i = 0; i < countR; ++i)
                                baseComms[i] = new BaseComms(i, TRIGNO_TYPE.BASESTATION);
                            var radioStorageManager = CreateTrignoRfLocalStorageManager("base-system-state.json");
                            mDataSources.Add(t, new TrignoRfDataSource(baseComms, ds.PipelineIdentifier, radioStorageManager, baseStorageManager));
                            mConfigurations.Add(t, new TrignoDsConfig());
                        }
                        else
                        {
                            var baseComms = new BaseComms[countR + countL.Length];
                            for (int i = 0; i < countR; ++i)
                                baseComms[i] = new BaseComms(i, TRIGNO_TYPE.BASESTATION);
                            var n = 0;
                            foreach (var bs in countL)
                            {
                                // Lite ports are built from the identifiers in countL, while base
                                // station ports use their loop index.
                                baseComms[countR + n] = new BaseComms(bs, TRIGNO_TYPE.LITE);
                                n++;
                            }

                            var liteStorageManager = CreateTrignoRfLocalStorageManager("lite-system-state.json");
                            mDataSources.Add(t, new TrignoRfDataSource(baseComms, ds.PipelineIdentifier, liteStorageManager, baseStorageManager));
                            mConfigurations.Add(t, new TrignoDsConfig());
                        }

                        break;
                    }
                case SourceType.TRIGNO_LINK:
                    {
                        // Each Link port is soft-reset and then pinged. If the ping fails, one
                        // more reset and a two-second wait follow, with no second ping. Startup
                        // therefore waits at least two seconds per Link port.
                        var LinkComms = new BaseComms[countLink.Length];
                        var n = 0;
                        foreach (var bs in countLink)
                        {
                            LinkComms[n] = new BaseComms(bs, TRIGNO_TYPE.LINK);

                            //Reset Trigno Link to default state on application start up. Wait two seconds to give device time to reset.
                            var index = 0;
                            var ret = new byte[0];
#pragma warning disable
                            LinkComms[n].SendCommandWithReply(PACKET_TYPE.SOFT_RESET, 0, ret, out index);
#pragma warning restore
                            Thread.Sleep(2000);
                            if (LinkComms[n].SendCommandWithReply(PACKET_TYPE.PING, 0, ret, out index) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                            {
#pragma warning disable
                                LinkComms[n].SendCommandWithReply(PACKET_TYPE.SOFT_RESET, 0, ret, out index);
#pragma warning restore
                                Thread.Sleep(2000);
                            }

                            n++;
                        }

                        // The Link source is added only when a port was found, but its config
                        // entry is added either way.
                        if (n > 0)
                        {
                            var linkStorageManager = CreateTrignoLinkLocalStorageManager("link-system-state.json");
                            mDataSources.Add(t, new TrignoLinkDataSource(LinkComms, ds.PipelineIdentifier, linkStorageManager));
                        }
                        mConfigurations.Add(t, new LinkDsConfig());
                        break;
                    }
                case SourceType.SIMULATED:
                    {
                        mDataSources.Add(t, new SimulatedDataSource(ds.PipelineIdentifier));
                        mConfigurations.Add(t, new SimDsConfig());
                        break;
                    }
                case SourceType.UNDEFINED:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // An RF source with no devices is removed together with its config, after which
        // TrignoRfManager throws.
        if (mDataSources.ContainsKey(SourceType.TRIGNO_RF) && ((TrignoRfDataSource)mDataSources[SourceType.TRIGNO_RF]).DeviceCount < 1)
        {
            mDataSources.Remove(SourceType.TRIGNO_RF);
            mConfigurations.Remove(SourceType.TRIGNO_RF);
        }

        
        // When RF and Link both exist, Link is tuned to the first RF entry. ch comes from the
        // first Info key containing " ID" and stays -1 if there is none; int.Parse throws on a
        // non-numeric value. trigno is set if any key contains "Centro". Info[0] requires at least
        // one entry.
        var ch = -1;
        if (mDataSources.ContainsKey(SourceType.TRIGNO_RF) && mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
        {
            var trigno = false;
            foreach (var key in ((mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource)).Info[0].Keys)
            {
                if (key.Contains(" ID"))
                    ch = int.Parse(((mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource)).Info[0][key]);
                if (key.Contains("Centro"))
                    trigno = true;
            }

            int fbr, fbt, flr, flt;
            ((mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource)).GetBaseFrequencies((0), out fbr, out fbt, out flr, out flt);
            // The four base frequencies are passed to Link as offsets from 2400, so 2404 becomes
            // 4.
            fbr -= 2400;
            fbt -= 2400;
            flr -= 2400;
            flt -= 2400;
            (mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).SetFrequencies(ch, fbr, fbt, flr, flt, trigno);
            (mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).SetBLEfrequencySet(fbr, fbt, flr, flt);
        }
        else if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK))
            (mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).AllowUnsynchronizedData = true;

        // Active sources start empty. ApplyInputConfigurations and OnRun supply the fallbacks
        // described on mActiveSources.
        mActiveSources = new List<SourceType>();

        foreach (var key in mDataSources)
        {
            if (key.Key == SourceType.TRIGNO_LINK)
                (key.Value as TrignoLinkDataSource).ClearCommPorts();
            if (key.Key == SourceType.TRIGNO_RF)
                (key.Value as TrignoRfDataSource).ClearCommPorts();
        }

        return true;
    }

    /// <summary>
    /// Builds a new machine starting at Off on every call, including from OnDisconnect. Any
    /// exception while configuring it is logged and reported as false.
    /// </summary>
    private bool InitStateMachine()
    {
        try
        {
            ApiTrace.Message("Initializing State Machine...");

            mPipelineState = new StateMachine<ProcessState, Command>(ProcessState.Off);

            //OFF STATE
            ApiTrace.Message("Initializing Off State...");
            mPipelineState.Configure(ProcessState.Off).Permit(Command.Scan, ProcessState.Connected);

            ApiTrace.Message("Initializing Connected State...");
            // Connected runs a different entry action for each trigger: OnConnect for Scan, the
            // info-mode start and stop for InfoMode and StopInfoMode, and OnUnconfigure for
            // Disarm. Re-entry is permitted for the three non-Disarm triggers, so they can repeat
            // while Connected.
            mPipelineState.Configure(ProcessState.Connected).OnEntryFromAsync(Command.Scan, async () => await OnConnect()).OnEntryFromAsync(Command.InfoMode, async () => await StartInformationMode()).OnEntryFromAsync(Command.StopInfoMode, async () => await StopInformationMode()).OnEntryFromAsync(Command.Disarm, async () => await OnUnconfigure()).Permit(Command.ArmInputConfig, ProcessState.InputsConfigured).PermitReentry(Command.Scan).PermitReentry(Command.InfoMode).PermitReentry(Command.StopInfoMode);

            //CONFIGURED STATE
            ApiTrace.Message("Initializing Input Configuration State...");
            // Entry actions run in registration order, so data sources are configured before their
            // components.
            mPipelineState.Configure(ProcessState.InputsConfigured).OnEntryFrom(Command.ArmInputConfig, OnConfigureDataSource).OnEntryFrom(Command.ArmInputConfig, OnConfigureComponents).Permit(Command.Disarm, ProcessState.Connected).Permit(Command.ArmOutputConfig, ProcessState.OutputsConfigured);

            //TRANS CONFIG STATE
            ApiTrace.Message("Initializing Output Configuration State...");
            // OnArm fires Arm from inside this entry, so OutputsConfigured is only passed through
            // on the way to Armed.
            mPipelineState.Configure(ProcessState.OutputsConfigured).OnEntryFrom(Command.ArmOutputConfig, OnConfigureTransforms).OnEntryFrom(Command.ArmOutputConfig, OnArm).Permit(Command.Arm, ProcessState.Armed).Permit(Command.Disarm, ProcessState.Connected);

            //ARM STATE
            ApiTrace.Message("Initializing Ready State...");
            mPipelineState.Configure(ProcessState.Armed).Permit(Command.Start, ProcessState.Running).Permit(Command.Disarm, ProcessState.Connected);

            //RUNNING
            ApiTrace.Message("Initializing Running State...");
            // OnRun is registered for every entry into Running, and Start is the only trigger that
            // leads there.
            mPipelineState.Configure(ProcessState.Running).OnEntry(OnRun).Permit(Command.Stop, ProcessState.Finished).Permit(Command.Timeout, ProcessState.Finished);

            //FINISHED
            ApiTrace.Message("Initializing Finished State...");
            // Stop runs OnFinish and Timeout runs OnTimeout. These async lambdas are given to the
            // synchronous OnEntryFrom, so the transition does not wait for them to finish.
            mPipelineState.Configure(ProcessState.Finished).OnEntryFrom(Command.Stop, async () => await OnFinish()).OnEntryFrom(Command.Timeout, async () => await OnTimeout()).Permit(Command.ArmOutputConfig, ProcessState.Armed);

            return true;
        }
        catch (Exception) { ApiTrace.Message("State Machine could not be initialized..."); return false; }
    }

    private bool InitTransformManager()
    {
        try
        {
            mTransformManager = new TransformManager();

            return true;
        }
        catch (Exception) { return false; }
    }

    public bool InitLogFile(IFileThing filething)
    {
        try {
            mFileThing = filething;
            return true;
        }
        catch (Exception) { return false; }
    }
    #endregion

    #region Unmanaged Actions (Transitions)

    /// <summary>
    /// Scans every data source, not only the active ones, each on its own thread-pool task that
    /// blocks on Scan. A failing scan rethrows from WhenAll, and the completion event is then not
    /// raised.
    /// </summary>
    private async Task OnConnect()
    {
        //OnEntry action
        var tasks = new Task[mDataSources.Count];
        var n = 0;
        foreach (var ds in mDataSources.Values)
        {
            var t = Task.Run(() => ds.Scan().Wait());
            tasks[n] = t;
            n++;
        }

        await Task.WhenAll(tasks);
        PipelineScanCompleted(this, new ScanCompletedEvent() { msg = "Pipeline Scan Complete." });
    }

    /// <summary>
    /// Sources enter information mode one after another, each awaited before the next starts;
    /// StopInformationMode below follows the same order.
    /// </summary>
    private async Task StartInformationMode()
    {
        foreach (var source in mActiveSources)
            if (mDataSources.ContainsKey(source))
                await mDataSources[source].InformationMode();
    }

    private async Task StopInformationMode()
    {
        foreach (var source in mActiveSources)
            if (mDataSources.ContainsKey(source))
                await mDataSources[source].StopInfoMode();
    }

    /// <summary>
    /// Unconfigures the active sources, replaces every stored config with a fresh default of its
    /// type, and resets the transforms. It then empties the active list so the next input
    /// configuration picks sources again.
    /// </summary>
    private async Task OnUnconfigure()
    {
        foreach (var source in mActiveSources)
        {
            if (mDataSources.ContainsKey(source))
            {
                mDataSources[source].UnconfigureComponents();
            }
        }

        foreach (var type in mConfigurations.Keys.ToArray())
        {
            switch (type)
            {
                case SourceType.TRIGNO_RF:
                    mConfigurations[type] = new TrignoDsConfig();
                    break;
                case SourceType.TRIGNO_LINK:
                    mConfigurations[type] = new LinkDsConfig();
                    break;
                case SourceType.TRIGNO_BT:
                    mConfigurations[type] = new BTDsConfig();
                    break;
                case SourceType.SIMULATED:
                    mConfigurations[type] = new SimDsConfig();
                    break;
            }
        }

        mTransformManager.ResetTransforms();
        mActiveSources.Clear();
    }

    private void OnConfigureTransforms()
    {
        mTransformManager.GenerateTopology();
    }

    /// <summary>
    /// When Link and RF are both present and active, Link copies RF's double-time setting after all
    /// components are configured.
    /// </summary>
    private void OnConfigureComponents()
    {
        foreach (var source in mActiveSources)
            if (mDataSources.ContainsKey(source))
                mDataSources[source].ConfigureComponents();

        if (mDataSources.ContainsKey(SourceType.TRIGNO_LINK) && mDataSources.ContainsKey(SourceType.TRIGNO_RF) && (mActiveSources.Contains(SourceType.TRIGNO_LINK) && mActiveSources.Contains(SourceType.TRIGNO_RF)))
            (mDataSources[SourceType.TRIGNO_LINK] as TrignoLinkDataSource).SetDoubleTime((mDataSources[SourceType.TRIGNO_RF] as TrignoRfDataSource).DoubleTimeActive());
    }

    private void OnConfigureDataSource()
    {
        foreach (var source in mActiveSources)
            if (mDataSources.ContainsKey(source))
                mDataSources[source].ConfigureDatasource();
    }

    /// <summary>
    /// Called from the OutputsConfigured entry action and moves straight on to Armed.
    /// </summary>
    private void OnArm()
    {
        mPipelineState.Fire(Command.Arm);
    }

    /// <summary>
    /// Runs the whole collection after entering Running. It adjusts RunTime for the stream delay,
    /// starts the readers and the consumer on a shared queue and token, waits for all of them, and
    /// then returns the machine to Armed.
    /// </summary>
    private async void OnRun()
    {
        // An armed RF trigger (input, output or beacon sync), or a run with only the simulated
        // source, turns off the added delay entirely.
        var userDelayOn = true;
        double finalDelay = 0.0;
        foreach (var key in mActiveSources)
        {
            if (key == SourceType.TRIGNO_RF)
            {
                if (((TrignoDsConfig)mDataSources[key].DsConfig).Trigger.Armed || ((TrignoDsConfig)mDataSources[key].DsConfig).Trigger.OutputArmed || ((TrignoDsConfig)mDataSources[key].DsConfig).Trigger.BeaconSyncTrigger.IsEnabled)
                {
                    userDelayOn = false;
                    finalDelay = 0.0;
                }
            }
        }
        if (mActiveSources.Count == 1 && mActiveSources[0] == SourceType.SIMULATED)
        {
            userDelayOn = false;
            finalDelay = 0.0;
        }


        // A positive UserStreamDelay is added and userDelayOn stays true; otherwise APIStreamDelay
        // is added and userDelayOn becomes false. For RunTime 10 and UserStreamDelay 0, RunTime
        // becomes 14 and finalDelay 4. The sum goes through the RunTime setter, so it is clamped
        // and remains in RunTime after the run.
        if (userDelayOn)
        {
            try
            {
                if (UserStreamDelay > 0)
                {
                    RunTime += UserStreamDelay;
                    finalDelay = UserStreamDelay;
                }
                else
                {
                    RunTime += APIStreamDelay;
                    userDelayOn = false;
                    finalDelay = APIStreamDelay;
                }
            }
            //log warning that collection time cannot be set.
            catch (OverflowException) { RunTime = double.MaxValue; }
        }

        mFrameQueue = new BlockingCollection<FwFrame>();
        mConsumer = new Consumer(mDeviceType.PipelineIdentifier);
        // The token times out at twice the adjusted RunTime; RunTime 14 gives 28000 ms, after
        // which the readers and the consumer see cancellation.
        cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(RunTime * 1000 * 2));


        mConsumer.SendData += RaiseDataReady;
        mConsumer.ConsumerComplete += RaiseConsumerComplete;

        CollectionStarted(this, new CollectionStartedEvent());
        // With no active source chosen, every data source becomes active for this run and for
        // later operations.
        if (mActiveSources.Count == 0)
            mActiveSources = mDataSources.Keys.ToList();
        var tasks = new List<Task>();
        // One dictionary is shared by all reader tasks.
        var outOfDateSensors = new Dictionary<String, (String, String)>();
        foreach (var dstype in mActiveSources)
            if (mDataSources.ContainsKey(dstype))
                tasks.Add(Task.Run(() => mDataSources[dstype].ReadFrames(mFrameQueue, outOfDateSensors, cts).Wait()));
        tasks.Add(Task.Run(() => mConsumer.Start(mFrameQueue, RunTime, DateTime.Now, userDelayOn, finalDelay, cts)));

        var successful = true;

        // Loops until every task has completed. On the first fault it issues Stop once, and Stop
        // reaches OnFinish, which cancels the shared token so the other tasks end.
        while (tasks.Any(t => t.IsCompleted == false))
        {
            var pendingTasks = tasks.Where(t => t.IsCompleted == false).ToArray();
            if (pendingTasks.Length > 0) await Task.WhenAny(pendingTasks);

            if (successful)
            {
                if (tasks.Any(a => a.IsFaulted)) //If any task is faulted force a full cancellation
                {
                    successful = false;
                    //If we are cancelled, wait for the rest of the tasks to finish up. The cancellation token will be triggered here and be sure to let the other tasks cancel as well.
                    await Stop();
                }
            }
        }

        foreach (var t in tasks.Where(t => t.Exception != null))
            ApiTrace.Message("Error during Running: " + t.Exception);
        //Once done cleanup
        mPipelineState.Fire(Command.ArmOutputConfig);
        TimeAlignmentUtility.Reset();
        // CollectionSuccessful is false when any task faulted. Exceptions holds the exception of
        // every task that has one.
        CollectionComplete(this, new CollectionCompleteEvent() { msg = "Data Collection Complete.", CollectionSuccessful = !tasks.Any(t => t.IsFaulted), Exceptions = tasks.Where(t => t.Exception != null).Select(t => t.Exception).ToList<Exception>() });
    }

    private async Task OnFinish()
    {
        // The stop is flagged as external first, so the consumer's completion is not later taken
        // as a timeout.
        mIsStopFromOutside = true;
        ApiTrace.Message("PipelineController OnFinish");
        foreach (var source in mActiveSources)
            if (mDataSources.ContainsKey(source))
                await mDataSources[source].StopReadFrames();
        // The token is cancelled only after each reader's StopReadFrames has returned, and only
        // while the queue is open: a completed queue lets the consumer take its last frames.
        if (!mFrameQueue.IsAddingCompleted) cts.Cancel();
        mTransformManager.ClearTransformData();
    }

    /// <summary>
    /// Reached when the consumer finished by itself. Unlike OnFinish, it does not cancel the token
    /// or set the external-stop flag.
    /// </summary>
    private async Task OnTimeout()
    {
        ApiTrace.Message("PipelineController OnTimeout");
        foreach (var source in mActiveSources)
            if (mDataSources.ContainsKey(source))
                await mDataSources[source].StopReadFrames();
        mTransformManager.ClearTransformData();
    }

    /// <summary>
    /// Cancels any running token, destroys each data source in turn, and resets the state machine
    /// to Off. mDataSources keeps its entries.
    /// </summary>
    private async Task OnDisconnect()
    {
        if(cts != null) cts.Cancel();
        foreach (var ds in mDataSources.Values) //Destroy Datasources
            await ds.Destroy();

        if (!InitStateMachine()) throw new PipelineException("Error in State Machine Initialization...");
    }

    private void RaiseDataReady(object sender, ComponentDataReadyEventArgs e)
    {
        CollectionDataReady(this, e);
    }

    /// <summary>
    /// After an external Stop, the consumer's completion only clears the flag. Otherwise the run
    /// ended by itself, and Timeout moves Running to Finished.
    /// </summary>
    private void RaiseConsumerComplete(object sender, ConsumerCompleteEventArgs e)
    {
        if (!mIsStopFromOutside) mPipelineState.Fire(Command.Timeout);
        else mIsStopFromOutside = false;
    }

    #endregion

    #region Base Functions for Trigno API

    /// <summary>
    /// &amp;= always evaluates its right side, so every device is attempted and the result is false
    /// if any call failed. An overrideIndex other than -1 applies the set once more to that RF
    /// device index.
    /// </summary>
    public bool ChangeFrequencySet(FREQUENCY_SETS freqSet, int overrideIndex = -1)
    {
        var retVal = true;

        foreach (var source in mDataSources.Values)
        {
            if (source is TrignoRfDataSource)
            {
                for (var i = 0; i < (source as TrignoRfDataSource).DeviceCount; ++i)
                    retVal &= (source as TrignoRfDataSource).ChangeFrequencySet(i, freqSet);
            }
            else if (source is TrignoLinkDataSource)
            {
                retVal &= (source as TrignoLinkDataSource).SetBLEfrequencySet(freqSet);
            }
        }

        if (overrideIndex != -1)
        {
            foreach (var source in mDataSources.Values)
            {
                if (source is TrignoRfDataSource)
                {
                    retVal &= (source as TrignoRfDataSource).ChangeFrequencySet(overrideIndex, freqSet);
                }
            }
        }

        return retVal;
    }

    /// <summary>
    /// Erases memory 0 on every data source; &amp;= again attempts all of them and returns false if
    /// any failed.
    /// </summary>
    public bool EraseAllMemory()
    {
        var retVal = true;

        foreach (var source in mDataSources.Keys)
            retVal &= mDataSources[source].EraseMemory(0);
        return retVal;
    }

    /// <summary>
    /// Returns null when there is no RF source or when its config is not a TrignoDsConfig.
    /// </summary>
    public TrignoDsConfig GetDsConfig()
    {
        DataSource ds;
        if (mDataSources.TryGetValue(SourceType.TRIGNO_RF, out ds)) {
            var dsConfig = ds.DsConfig;
            if (dsConfig is TrignoDsConfig) {
                return dsConfig as TrignoDsConfig;
            }
        }
        return null;
    }

    #endregion

    #endregion
}
