using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using SolmeLix.Components;
using SolmeLix.Components.TrignoBT;
using SolmeLix.Contracts;
using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Utils.TrignoBt;

namespace SolmeLix.DataSources
{
    /// <summary>
    /// Bluetooth LE sensors reached through the machine's adapter. Each sensor takes commands (BtCmd
    /// names as ASCII, then their argument bytes) on its writable characteristic and streams frames
    /// on its notifying one.
    /// </summary>
    internal class TrignoBtDataSource : DataSource, ITrignoBtManager
    {
        private readonly IAdapter mAdapter;
        private readonly List<string> mDeviceIdFilters = new List<string>();
        private readonly HashSet<string> mPeripheralDevices = new HashSet<string>();
        // One frame builder per streaming data characteristic.
        private readonly ConcurrentDictionary<ICharacteristic, FrameBuilder> mFrameBuilders = new ConcurrentDictionary<ICharacteristic, FrameBuilder>();

        public TrignoBtDataSource(IAdapter adapter, string pipelineId) : base("Trigno BT", pipelineId)
        {
            DSType = SourceType.TRIGNO_BT;
            mAdapter = adapter;
        }

        public TrignoBTConfig Configuration { get; set; }

        public bool IgnoreFirmwareRequirements { get; set; }

        public List<SensorTrignoBt> Components => ComponentRegistry.Values.Cast<SensorTrignoBt>().ToList();

        /// <summary>
        /// Scan length in milliseconds, kept by the adapter.
        /// </summary>
        public int ScanTimeout
        {
            get { return mAdapter.ScanTimeout; }
            set { mAdapter.ScanTimeout = value; }
        }

        #region Scan and filters
        internal override async Task<bool> ScanForComponents()
        {
            ApiTrace.Message("Scanning for Bluetooth sensors...");
            mAdapter.DeviceDiscovered += Adapter_DeviceDiscovered;
            await mAdapter.StartScanningForDevicesAsync();
            mAdapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            ProcessComponentEvent(ComponentEvent.ScanComplete, null);
            return true;
        }

        /// <summary>
        /// A device is taken when its name is an allowed peripheral, or when its id contains one of
        /// the ID filters (any id while there is no filter). PairNumber counts the sensors found.
        /// </summary>
        private void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
        {
            var wanted = mPeripheralDevices.Contains(e.Device.Name) || mDeviceIdFilters.Count == 0
                || mDeviceIdFilters.Any(f => e.Device.Id.ToString().Contains(f, StringComparison.OrdinalIgnoreCase));
            if (wanted && !ContainComponent(e.Device.Id))
            {
                AddPhysicalComponent(new SensorTrignoBt(e.Device) { PairNumber = ComponentRegistry.Count + 1 });
            }
        }

        public void AddDeviceIDFilter(string filter) => mDeviceIdFilters.Add(filter);

        public void RemoveDeviceIDFilter(string filter) => mDeviceIdFilters.Remove(filter);

        public void ClearDeviceIDFilter() => mDeviceIdFilters.Clear();

        public void AllowPeripheralDevice(string name) => mPeripheralDevices.Add(name);

        public void DisallowPeripheralDevice(string name) => mPeripheralDevices.Remove(name);
        #endregion

        #region Selection and sensor commands
        /// <summary>
        /// Connects the sensor's device; a device that cannot be connected is not selected.
        /// </summary>
        internal override async Task<bool> EnableSelectedComponent(Component component)
        {
            try
            {
                await mAdapter.ConnectToDeviceAsync(((SensorTrignoBt)component).Device);
            }
            catch (DeviceConnectionException e)
            {
                ApiTrace.Message("Error, could not connect {0}: {1}", component.FriendlyName, e.Message);
                return false;
            }
            component.State = SelectionState.Allocated;
            return true;
        }

        /// <summary>
        /// The device stays connected; DisconnectComponentAsync ends the connection.
        /// </summary>
        internal override Task<bool> DisableSelectedComponent(Component component)
        {
            component.State = SelectionState.Available;
            return Task.FromResult(true);
        }

        public async Task<bool> DisconnectComponentAsync(Component component)
        {
            var sensor = GetSensor(component);
            await mAdapter.DisconnectDeviceAsync(sensor.Device);
            sensor.State = SelectionState.Available;
            return true;
        }

        /// <summary>
        /// Device mode 1 turns the LEDs and buzzer on.
        /// </summary>
        public Task<bool> IdentifyComponentAsync(Component component)
        {
            return SendCommandAsync(GetSensor(component), BtCmd.SetDeviceMode, new byte[] { 1 });
        }

        /// <summary>
        /// Device mode 0 turns the LEDs off and leaves the sensor idle.
        /// </summary>
        public Task<bool> IdleComponentAsync(Component component)
        {
            return SendCommandAsync(GetSensor(component), BtCmd.SetDeviceMode, new byte[] { 0 });
        }

        /// <summary>
        /// A Trigno BT sensor gives no battery level through this call, so the answer is null.
        /// </summary>
        public Task<float?> QueryBatteryComponentAsync(Component component)
        {
            ApiTrace.Message("Error, {0} gives no battery level through this call", GetSensor(component).FriendlyName);
            return Task.FromResult<float?>(null);
        }

        private SensorTrignoBt GetSensor(Component component)
        {
            return GetComponent(component.Id) as SensorTrignoBt ?? throw new BTSensorDoesNotExistException("Error, no Bluetooth sensor " + component.Id);
        }

        /// <summary>
        /// Writes the command name and its argument bytes; false when the write fails.
        /// </summary>
        private static async Task<bool> SendCommandAsync(SensorTrignoBt sensor, string command, byte[] args)
        {
            var characteristic = await FindCharacteristicAsync(sensor, c => c.CanWrite);
            return await characteristic.WriteAsync(Encoding.ASCII.GetBytes(command).Concat(args).ToArray());
        }

        private static async Task<ICharacteristic> FindCharacteristicAsync(SensorTrignoBt sensor, Func<ICharacteristic, bool> match)
        {
            foreach (var service in await sensor.Device.GetServicesAsync())
            {
                foreach (var characteristic in await service.GetCharacteristicsAsync())
                {
                    if (match(characteristic))
                    {
                        return characteristic;
                    }
                }
            }
            throw new BTServiceReadFailedException("Error, " + sensor.FriendlyName + " has no such characteristic");
        }
        #endregion

        #region Configuration
        internal override void ConfigureDatasource()
        {
        }

        /// <summary>
        /// Each selected sensor takes Configuration: its channels are built, and the sensor is told
        /// the data stream (EOS, one byte) and the frame interval (microseconds, four bytes).
        /// </summary>
        internal override void ConfigureComponents()
        {
            foreach (var sensor in Components.Where(c => c.State == SelectionState.Allocated))
            {
                sensor.DataSourceConfiguration = Configuration;
                sensor.LoadConfiguration();
                TrignoBTUtils.INT2LE1Byte((int)Configuration.EOS, out var stream);
                TrignoBTUtils.INT2LE4Byte((int)Math.Round(Configuration.frameInterval * 1000000), out var interval);
                // Waited on the thread pool, so that a caller's synchronization context cannot block it.
                if (!Task.Run(async () => await SendCommandAsync(sensor, BtCmd.SetDataStream, stream)
                    && await SendCommandAsync(sensor, BtCmd.SetRequestedFrameInterval, interval)).Result)
                {
                    throw new BTCharacteristicWriteFailedException("Error, could not configure " + sensor.FriendlyName);
                }
            }
        }

        internal override void UnconfigureComponents()
        {
        }
        #endregion

        #region Streaming
        /// <summary>
        /// Starts the notifications of every selected sensor; each notification goes through that
        /// sensor's FrameBuilder into the output queue until StopReadFrames.
        /// </summary>
        internal override async Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string, string)> outOfDateSensors, CancellationTokenSource cts)
        {
            foreach (var sensor in Components.Where(c => c.State == SelectionState.Allocated))
            {
                var data = await FindCharacteristicAsync(sensor, c => c.CanUpdate);
                mFrameBuilders[data] = new FrameBuilder(sensor.Id, outputQueue);
                data.ValueUpdated += Data_ValueUpdated;
                await data.StartUpdatesAsync();
            }
        }

        private void Data_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            mFrameBuilders[e.Characteristic].ProcessChunk(e.Characteristic.Value);
        }

        internal override async Task StopReadFrames()
        {
            foreach (var data in mFrameBuilders.Keys)
            {
                data.ValueUpdated -= Data_ValueUpdated;
                await data.StopUpdatesAsync();
            }
            mFrameBuilders.Clear();
        }

        /// <summary>
        /// Bluetooth sensors have no information mode.
        /// </summary>
        internal override Task<bool> StreamInformation() => Task.FromResult(false);

        internal override Task<bool> StopStreamingInformation() => Task.FromResult(false);

        internal override async Task Destroy()
        {
            await StopReadFrames();
            foreach (var sensor in Components)
            {
                await mAdapter.DisconnectDeviceAsync(sensor.Device);
            }
            ComponentRegistry.Clear();
        }
        #endregion

        #region Names, memory and device info
        public void ChangeComponentName(Guid guid, string name)
        {
            ComponentRegistry[guid].FriendlyName = name;
        }

        /// <summary>
        /// sensorId is the sensor's PairNumber; true only when the name changed.
        /// </summary>
        public bool ChangeChannelName(int sensorId, string internalName, string name)
        {
            var channel = Components.FirstOrDefault(c => c.PairNumber == sensorId)?.Chans.FirstOrDefault(c => c.InternalName == internalName);
            if (channel == null || channel.Name == name)
            {
                return false;
            }
            channel.Name = name;
            return true;
        }

        /// <summary>
        /// Bluetooth sensors are kept in no device memory or local storage, so there is nothing to
        /// update.
        /// </summary>
        public void UpdateMemoryComponentInfo(int sid)
        {
        }

        public void UpdateSystemStateLocalStorage()
        {
        }

        /// <summary>
        /// A Bluetooth source has no receiver, so there is no device info, firmware or firmware error.
        /// </summary>
        protected override Dictionary<string, string> LoadDeviceInfo() => new Dictionary<string, string>();

        internal override string GetFirmwareVersion(int deviceIndex, int firmwareVersionLength, bool keepOpen = false) => string.Empty;

        internal override void UpdateDataSourceErrors(int deviceIndex, string firmwareVersion)
        {
        }
        #endregion
    }
}
