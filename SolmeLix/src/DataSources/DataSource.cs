using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Channels;
using SolmeLix.Components;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Configurations;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Frames;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;

namespace SolmeLix.DataSources
{
    /// <summary>
    /// Representation of a type of physical device.
    /// There are currently two types of data sources:
    /// ByteStreamDataSource
    /// PacketDataSource
    /// </summary>
    internal abstract class DataSource
    {
        #region Events
        /// <summary>
        /// Selected and Deselected have no case in ProcessComponentEvent, so passing either one
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        protected enum ComponentEvent
        {
            Added,
            Removed,
            Selected,
            Deselected,
            ScanComplete,
            Lost,
            NotResponding
        }
        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers never throws
        /// a null reference.
        /// </summary>
        public event EventHandler<ComponentAddedEventArgs> ComponentAdded = delegate { };
        public event EventHandler<ComponentRemovedEventArgs> ComponentRemoved = delegate { };
        public event EventHandler<ComponentScanCompletedEventArgs> ComponentScanComplete = delegate { };
        public event EventHandler<ComponentDebuggingStuff> ComponentDebugging = delegate { };
        public event EventHandler<ComponentLostEventArgs> ComponentLost = delegate { };
        public event EventHandler<ComponentPropChangedEventArgs> ComponentPropChanged = delegate { };
        public event EventHandler<ComponentNotRespondingArgs> ComponentNotResponding = delegate { };
        public event EventHandler<DataReadyEventArgs> DataReady = delegate { };

        protected virtual void OnDataReady(DataReadyEventArgs e)
        {
            DataReady?.Invoke(this, e);
        }

        #endregion


        /// <summary>
        /// Both registries are keyed by component Id, and entries may be added or removed while
        /// frames are being read.
        /// </summary>
        internal ConcurrentDictionary<Guid, Component> ComponentRegistry = new ConcurrentDictionary<Guid, Component>();
        internal ConcurrentDictionary<Guid, ComponentConfig> ConfigurationRegistry = new ConcurrentDictionary<Guid, ComponentConfig>();

        // set the timeout time for forcibly returning from a component selection request
        // if it freezes up. If it takes longer than this, it will return as failed
        private int ComponentSelectionFailedTimeout = 5000;

        // call name, e.g. Avanti Datasource
        internal string Name;
        // call id, just in case there are multiple of this data source, e.g. GUID
        internal string PipelineIdentifier;

        // A DataSource can represent multiple devices. Consider a USB type, it can have multiple
        // devices attached to one port, but is exposed by the operating system as a single port.
        // in this case, the Pointer is the COM port.
        public IFileThing Pointer;
        public List<Dictionary<string, string>> Info;

        // Configuration for the datasource - each subclass has its own type
        internal DataSourceConfig DsConfig;

        // Adaptive scan timeout
        internal double AdaptiveScanTime = 2;

        // Errors on the datasource level
        protected List<DataSourceError> mErrors = new List<DataSourceError>();
        public IReadOnlyList<DataSourceError> Errors => mErrors;

        // The source type of this datasource, set by the derived subclass
        internal SourceType DSType = SourceType.UNDEFINED;

        /// <summary>
        /// The source type stays UNDEFINED until a subclass sets DSType, and until then
        /// ProcessFrameData matches no frames.
        /// </summary>
        public DataSource(string name, string pipelineId)
        {
            Name = name;
            PipelineIdentifier = pipelineId;
        }

        internal abstract Task ReadFrames(BlockingCollection<FwFrame> outputQueue,
                                    Dictionary<string, (string, string)> outOfDateSensors, 
                                    CancellationTokenSource cts);

        internal abstract Task StopReadFrames();

        internal abstract void ConfigureDatasource();

        internal abstract void ConfigureComponents();

        internal abstract void UnconfigureComponents();

        internal abstract Task<bool> ScanForComponents();

        internal abstract Task<bool> StreamInformation();

        internal abstract Task<bool> StopStreamingInformation();

        internal abstract Task<bool> EnableSelectedComponent(Component component);

        internal abstract Task<bool> DisableSelectedComponent(Component component);

        internal abstract Task Destroy();
        
        protected abstract Dictionary<string, string> LoadDeviceInfo();

        internal abstract string GetFirmwareVersion(int deviceIndex, int firmwareVersionLength, bool keepOpen = false);

        internal abstract void UpdateDataSourceErrors(int deviceIndex, string firmwareVersion);

        /// <summary>
        /// A new dictionary is built on each read. A config whose Id is not in ComponentRegistry
        /// is skipped.
        /// </summary>
        public Dictionary<Component, ComponentConfig> ComponentConfigurations
        {
            get
            {
                Dictionary<Component, ComponentConfig> componentConfigs = new Dictionary<Component, ComponentConfig>();

                foreach(var config in ConfigurationRegistry)
                {
                    var component = GetComponent(config.Key);
                    if (component != null)
                    {
                        componentConfigs.Add(component, config.Value);
                    }
                }
                return componentConfigs;
            }
        }

        /// <summary>
        /// Find a component from the component registry and retrieve it by ID
        /// </summary>
        /// <param name="id">The Guid of the component to retrieve</param>
        /// <returns>Component - the desired component, null if id not found</returns>
        internal Component GetComponent(Guid id)
        {
            if (!ComponentRegistry.ContainsKey(id))
            {
                return null;
            }

            return ComponentRegistry[id];
        }

        /// <summary>
        /// Accessor function for the internal component id list
        /// </summary>
        /// <returns> the list of component id's</returns>
        internal Guid[] ComponentIdList => ComponentRegistry.Keys.ToArray();

        /// <summary>
        /// Determine the maximum sample rate of all allocated components
        /// </summary>
        /// <returns></returns>
        internal double MaxSampleRate
        {
            get
            {
                var rate = 0.0;
                // Only allocated components count, and within them only bound channels, so with
                // nothing allocated the rate is 0.
                foreach (var component in ComponentRegistry.Where(component => component.Value.State == SelectionState.Allocated))
                {
                    foreach (var channel in component.Value.Chans)
                    {
                        if (channel.IsBound)
                        {
                            double newRate = 0;
                            // Gen2 Trigno RF radio sensors use their native sample rates, all other components use the "SampleRate"
                            if (component.Value is SensorTrignoRfGen2)
                                newRate = channel.NativeSampleRate;
                            else
                                newRate = channel.SampleRate;

                            // When SampleRate is 0, a quarter of the chosen rate is used. For
                            // example, a Gen2 channel with NativeSampleRate 2000 adds 500.
                            if (channel.SampleRate == 0)
                            {
                                rate = Math.Max(rate, (newRate / 4.0));
                            }
                            else
                            {
                                rate = Math.Max(rate, newRate);
                            }
                        }
                    }
                }

                return rate;
            }
        }

        /// <summary>
        /// Private helper class to process component callback events
        /// </summary>
        /// <param name="e">THe event being processed</param>
        /// <param name="c">The component being exposed</param>
        /// <param name="outOfDateSensors">A dictionary of sensors who's firmware is out of date (optional)</param>
        /// <param name="recovering"> Is this a message from recovery, (optional)</param>
        /// <param name="repairSensors">Is this a message from a repair</param>
        protected void ProcessComponentEvent(ComponentEvent e,
                                            Component c,
                                            Dictionary<string, (string, string)> outOfDateSensors = null,
                                            bool recovering = false,
                                            bool repairSensors = false) 
        {
            switch (e)
            {
                case ComponentEvent.Added:
                    ComponentAdded(this, new ComponentAddedEventArgs
                    {
                        Component = c
                    });
                    break;
                case ComponentEvent.Removed:
                    ComponentRemoved(this, new ComponentRemovedEventArgs
                    {
                        Component = c
                    });
                    break;
                case ComponentEvent.ScanComplete:
                    // Listeners get a snapshot of every registered component, ordered by
                    // PairNumber, rather than the component passed in, which is not used here.
                    ComponentScanComplete(this,
                        new ComponentScanCompletedEventArgs
                        {
                            Components = ComponentRegistry.Values.OrderBy(x => x.PairNumber).ToList(),
                            OutOfDateSensors = outOfDateSensors,
							IsRecovering = recovering,
                            RepairSensors = repairSensors
                        });
                    break;
                case ComponentEvent.Lost:
                    ComponentLost(this, new ComponentLostEventArgs
                    {
                        Component = c
                    });
                    break;
                case ComponentEvent.NotResponding:
                    ComponentNotResponding(this, new ComponentNotRespondingArgs
                    {
                        Component = c
                    });
                    break;
                default:
                    throw (new ArgumentOutOfRangeException(nameof(e), e, null));
            }
        }
        protected void ProcessComponentPropertyChange(Component comp, ComponentProperties properties)
        {
            ComponentPropChanged(this, new ComponentPropChangedEventArgs(properties)
            {
                Component = comp
            });
        }

        /// <summary>
        /// Only frames whose DSType matches this source are handled. Frames from other sources in
        /// the same queue slot are skipped.
        /// </summary>
        internal void ProcessFrameData(FrameQueue FrameQ, int frameIdx, Dictionary<uint, Dictionary<int, string>> RadioData)
        {
            for (int frame = 0; frame < FrameQ.Q[frameIdx].Count; ++frame)
            {
                if (DSType == FrameQ.Q[frameIdx][frame].DSType)
                {
                    // Diagnostic frames are gathered per frame number and slot instead of being
                    // parsed. A repeated slot for the same frame number makes Add throw.
                    if (FrameQ.Q[frameIdx][frame].ComponentId == TrignoRfDataSource.RfDiagnosticGuid)
                    {
                        if (!RadioData.ContainsKey(FrameQ.Q[frameIdx][frame].FrameNumber))
                        {
                            RadioData[FrameQ.Q[frameIdx][frame].FrameNumber] = new Dictionary<int, string>();
                        }
                        RadioData[FrameQ.Q[frameIdx][frame].FrameNumber].Add(((RFDiagnosticFrame)FrameQ.Q[frameIdx][frame]).Slot, ((RFDiagnosticFrame)FrameQ.Q[frameIdx][frame]).RadioData);
                    }
                    else
                    {
                        // A frame whose ComponentId is not registered is skipped here.
                        if (ComponentRegistry.TryGetValue(FrameQ.Q[frameIdx][frame].ComponentId, out var frameComponent))
                        {
                            frameComponent.ParseFrames(FrameQ.Q[frameIdx][frame]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A wrapper to the component activation process. It will check if 
        /// the pipeline is in the connected state and abort if it is not since
        /// this is a requirement of the component allocation. This is handled in the
        /// ByteStreamDataSource and PacketDataSource derived classes.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public async Task<bool> SelectComponentAsync(Component component)
        {
            // Selection is refused unless the pipeline registered under PipelineIdentifier is in
            // the Connected state.
            if (PortableIoc.Instance.Resolve<Pipeline>(PipelineIdentifier).CurrentState !=
                Pipeline.ProcessState.Connected)
            {
                ApiTrace.Message("PipelineController Not in Connect State, operation declined");
                return false;
            }

            // A component that is not registered is never enabled and just returns false.
            if (ComponentRegistry.ContainsKey(component.Id))
            {
                bool success = await EnableSelectedComponent(component);
                if (success)
                {
                    ApiTrace.Message("Component {0} Selected", component.Id);
                }
                return success;
            }

            return false;
        }
        /// <summary>
        /// Public method to deselect a component at the datasource level. This hooks in to the the API
        /// and will revert the component back to the available state pool.
        /// </summary>
        /// <param name="component">THe component being selected</param>
        /// <returns>True if deselected, false if not</returns>
        public async Task<bool> DeselectComponentAsync(Component component)
        {
            // The same Connected-state rule as selection applies here.
            if (PortableIoc.Instance.Resolve<Pipeline>(PipelineIdentifier).CurrentState !=
                Pipeline.ProcessState.Connected)
            {
                ApiTrace.Message("PipelineController Not in Connect State, operation declined");
                return false;
            }

            if (ComponentRegistry.ContainsKey(component.Id))
            {
                return await DisableSelectedComponent(component);
            }

            ApiTrace.Message("Error: Component not in registry");
            return false;
        }
        /// <summary>
        /// Private method to add a component to the underlying registry. this is thread safe thanks to the 
        /// concurrent dictionary
        /// </summary>
        /// <param name="component">The component to add</param>
        /// <returns>True if successful, false if we can't add the component</returns>
        private bool AddComponent(Component component)
        {
            // this should be ok here because it will only be adding new components (we lost on a disconnect)
            if (ComponentRegistry.ContainsKey(component.Id))
            {
                // An existing entry is replaced first, so the TryAdd below leaves it as it is.
                try
                {
                    ComponentRegistry[component.Id] = component;
                }
                catch
                {
                    return false; // this shouldn't ever happen, but in case it does it won't crash the API
                }
            }

            ApiTrace.Message("component added:{0}", component.Id);
            // Subscribing happens on every call, so re-adding the same instance adds one more
            // PropertiesAvailable handler each time.
            ComponentRegistry.TryAdd(component.Id, component);

            // Subscribe to our Callbacks
            component.PropertiesAvailable += Component_PropertiesAvailable;
            ProcessComponentEvent(ComponentEvent.Added, component);
            return true;
        }

        /// <summary>
        /// Private method to remove a component from the underlying registry
        /// </summary>
        /// <param name="component">THe component to remove</param>
        /// <returns>True if successful, false if we fail to remove it</returns>
        private bool RemoveComponent(Component component)
        {
            if (!ComponentRegistry.ContainsKey(component.Id))
            {
                return false;
            }
            ApiTrace.Message("component removed:{0}", component.Id);
            // The handler is detached after removal so the component object no longer calls back
            // into this source.
            ComponentRegistry.TryRemove(component.Id, out var _);

            // unsubscribe now that component is removed
            component.PropertiesAvailable -= Component_PropertiesAvailable;

            ProcessComponentEvent(ComponentEvent.Removed, component);
            return true;
        }

        public async Task Scan()
        {
            await ScanForComponents();
        }

        public async Task InformationMode()
        {
            await StreamInformation();
        }

        public async Task StopInfoMode()
        {
            await StopStreamingInformation();
        }

        public bool SetConfiguration(Component component, ComponentConfig config)
        {
            // This always returns true. Adding a config for a new Id and replacing an existing one
            // are both treated as success.
            if (ConfigurationRegistry.ContainsKey(component.Id))
            {
                ConfigurationRegistry[component.Id] = config;
            }
            else
            {
                ConfigurationRegistry.TryAdd(component.Id, config);
            }

            return true;
        }

        internal virtual void SetConfiguration(DataSourceConfig config)
        {
            DsConfig = config;
        }

        internal virtual Dictionary<uint, List<EventData>> GetStaticEvents()
        {
            return new Dictionary<uint, List<EventData>>();
        }

        internal virtual bool AddPhysicalComponent(Component component)
        {
            return AddComponent(component);
        }

        internal virtual bool RemovePhysicalComponent(Component component)
        {
            // The lookup uses the component object held in the registry, not just its Id, so a
            // different object with the same Id is refused.
            if (!ComponentRegistry.Values.Contains(component))
            {
                return false;
            }
            return RemoveComponent(component);
        }

        private void Component_PropertiesAvailable(object sender, ComponentPropChangedEventArgs e)
        {
            ProcessComponentPropertyChange(e.Component, e.GetTrignoRf());
        }

        /// <summary>
        /// This method removes a component from the registry as well as firing off a
        /// lost event. this is useful for the trigno rf datasource to handle lost RF
        /// connections. For other components, this should not be used except during recovery
        /// mode.
        /// </summary>
        /// <param name="component">THe component to remove</param>
        /// <param name="removeComponent">An option to remove it from the registry too</param>
        /// <returns>true if successful</returns>
        internal bool LostComponent(Component component, bool removeComponent = true)
        {
            // Unregistered components return false without raising Lost. With removeComponent set,
            // Removed is raised before Lost.
            if (!ComponentRegistry.ContainsKey(component.Id))
            {
                return false;
            }
            if (removeComponent)
            {
                RemoveComponent(component);
            }
            ProcessComponentEvent(ComponentEvent.Lost, component);
            return true;
        }

        /// <summary>
        /// Update a component in the registry
        /// </summary>
        /// <param name="component">THe component to update</param>
        /// <returns>True if successful, False if it fails</returns>
        internal bool UpdateComponent(Component component)
        {
            if (!ComponentRegistry.ContainsKey(component.Id))
            {
                return false;
            }
            // The Added event is raised again, so listeners treat an update the same way as a new
            // component.
            ComponentRegistry[component.Id] = component;
            ProcessComponentEvent(ComponentEvent.Added, component);
            return true;
        }

        internal bool ContainComponent(Guid id)
        {
            return ComponentRegistry.ContainsKey(id);
        }

        internal bool IsComponentSelected(Guid id)
        {
            if (!ComponentRegistry.ContainsKey(id))
            {
                return false;
            }
            return ComponentRegistry[id].State == SelectionState.Allocated;
        }

        public void ComponentDebug(string message)
        {
            ComponentDebugging(this, new ComponentDebuggingStuff { Message = message });
        }

        /// <summary>
        /// virtual helper method, included for debugging of usb
        /// </summary>
        /// <returns></returns>
        public virtual bool CancelledPairingCleanup()
        {
            return false;
        }
        /// <summary>
        /// Virtual method, mostly for debugging purposes
        /// during firmware updates (mostly Trigno RF)
        /// </summary>
        /// <param name="baseIndex"></param>
        /// <returns></returns>
        public virtual bool EraseMemory(int baseIndex = 0)
        {
            return true;
        }

        /// <summary>
        /// Access the error strings recorded during pipeline initialization
        /// </summary>
        /// <returns></returns>
        public List<DataSourceError> GetDataSourceErrorStrings()
        {
            // This cast works because Errors always wraps mErrors, which is a List.
            return (List<DataSourceError>)Errors;
        }

    }
}
