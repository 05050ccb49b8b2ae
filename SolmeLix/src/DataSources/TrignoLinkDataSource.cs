/*
 * Runs one or more Trigno Link units, each reached through its own BaseComms channel, as a single
 * data source. It reads firmware and serial info for each link, restores each link's transmission
 * mode and sensor memory, scans each link for ANT or BLE sensors, and streams their samples as
 * frames onto a shared output queue. Both scanning and streaming go through ReadLinkFrames, run
 * once per link in parallel, which decodes each packet by type. Found-sensor replies create or
 * refresh components, and data packets are time-aligned, reassembled where samples span packets,
 * and handed to per-sensor RfFrameBuilder instances. The readers share mRun, DatasourceState and
 * mOutputQueue, so one reader clearing mRun ends every loop, and removing a component is refused
 * while DatasourceState is not NONE. ConfigureComponents must run before streaming, because it
 * creates the frame builders that AddData looks up by sensor id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Components;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Contracts;
using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using SolmeLix.Frames;
using SolmeLix.LocalMemory.BaseMemory;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.Trigno.MemoryManager;
using SolmeLix.Utils.TrignoLink;

namespace SolmeLix.DataSources
{
    /// <summary>
    /// Serves both the pipeline's DataSource contract and ITrignoLinkManager. Every linkIndex or
    /// DeviceIdx is a position in mLinkComms and in the per-link arrays that are sized to match it.
    /// </summary>
    internal class TrignoLinkDataSource : DataSource, ITrignoLinkManager
    {
        public bool IgnoreFirmwareRequirements
        {
            get
            {
                return _ignoreFirmwareRequirements;
            }
            set
            {
                _ignoreFirmwareRequirements = value;
            }
        }
        #region Properties

        private bool _ignoreFirmwareRequirements = false;

        /// <summary>
        /// Builds a new list from the registry on every access, so callers may remove components
        /// while iterating over it. The cast means every registered component is expected to be a
        /// SensorTrignoLink.
        /// </summary>
        public List<SensorTrignoLink> Components => ComponentRegistry.Values.Cast<SensorTrignoLink>().ToList();

        /// <summary>
        /// Set by each reader when it starts, and used by ProcessFrame to publish completed frames.
        /// It is null during scans, because ScanForComponents passes no queue.
        /// </summary>
        private BlockingCollection<FwFrame> mOutputQueue = null;

        internal bool AllowUnsynchronizedData
        {
            get { return _allowUnsynchronizedData; }
            set { _allowUnsynchronizedData = value; }
        }

        /// <summary>
        /// Passed into every SetTrignoLinkConfiguration call, so it takes effect only the next time
        /// a link is configured.
        /// </summary>
        private bool _allowUnsynchronizedData = false;

        /// <summary>
        /// Holds MAC addresses that a scan creates and then removes again instead of allocating.
        /// </summary>
        private List<ulong> mBLE_BlacklistedSensors = [];

        public List<ulong> BLE_BlacklistedSensors => mBLE_BlacklistedSensors;

        /// <summary>
        /// Forwards to the memory manager, whose flag is seeded from the local storage manager in
        /// the constructor.
        /// </summary>
        public bool DeviceMemoryEnable
        {
            get => mDeviceMemoryManager.MemoryEnabled;
            set => mDeviceMemoryManager.MemoryEnabled = value;
        }

        #endregion
        /// <summary>
        /// The two scan modes end once AdaptiveScanTime has elapsed. StreamData runs until mRun is
        /// cleared.
        /// </summary>
        public enum RunMode
        {
            ScanBT,
            ScanANT,
            StreamData
        }

        /// <summary>
        /// NONE means idle. Any other value makes RemoveLinkComponent and ScanForComponents throw,
        /// and readers set it to STREAMING while their loop runs.
        /// </summary>
        internal EXCLUSIVE_STATE DatasourceState;

        /// <summary>
        /// Holds one frame builder per component id. ConfigureComponents fills it,
        /// UnconfigureComponents empties it, and AddData indexes it directly.
        /// </summary>
        private readonly Dictionary<Guid, RfFrameBuilder> mRawFrames;
        /// <summary>
        /// These per-link arrays are indexed like mLinkComms. Each link has a mode plus the ANT and
        /// BLE device types its scans look for.
        /// </summary>
        private TrignoConfiguration.LINK_TRANSMISSION_MODE[] mLinkModes;
        private SensorTrignoLinkANT.ANT_DEVICE_TYPE[][] mANTdevices;
        private SensorTrignoLinkBT.BT_DEVICE_TYPE[][] mBLEdevices;
        internal BaseComms[] mLinkComms = null;
        public int LinkCount = 0;
        /// <summary>
        /// A single flag shared by every reader loop. Clearing it anywhere, for example by a failed
        /// read, a scan timeout or StopReadFrames, ends every link's loop at its next iteration.
        /// </summary>
        private bool mRun = false;
        private bool mTrignoDoubleTime;
        /// <summary>
        /// Holds the ids of BLE sensors that reported an unexpected disconnect. An id is taken out
        /// again when that sensor's data next arrives.
        /// </summary>
        public List<Guid> DroppedBLESensors;
        private readonly LinkSensorMemoryManager mDeviceMemoryManager;
        private readonly DeviceMemoryLocalStorageManager<LinkSensorInfo> mLocalStorageManager;

        /// <summary>
        /// Sets up the per-link arrays before LoadDeviceInfo, because LoadDeviceInfo writes default
        /// modes into them while it opens each link. Stored modes from device memory are then
        /// applied on top of those defaults.
        /// </summary>
        public TrignoLinkDataSource(BaseComms[] bs, string pipelineId, DeviceMemoryLocalStorageManager<LinkSensorInfo> localStorageManager)
            : base("Trigno Link", pipelineId)
        {

            DSType = SourceType.TRIGNO_LINK;

            mLinkComms = bs;
            LinkCount = mLinkComms.Length;
            // All three arrays share the link count, so a link's mode and device lists are always
            // at the same index.
            mLinkModes = new TrignoConfiguration.LINK_TRANSMISSION_MODE[mLinkComms.Length];
            mANTdevices = new SensorTrignoLinkANT.ANT_DEVICE_TYPE[mLinkComms.Length][];
            mBLEdevices = new SensorTrignoLinkBT.BT_DEVICE_TYPE[mLinkComms.Length][];
            DroppedBLESensors = [];
            for (int i = 0; i < mLinkComms.Length; i++)
            {
                mANTdevices[i] = [];
                mBLEdevices[i] = [];
            }
            Info = [];
            // Opens every link and fills Info. Any link that fails turns into a
            // BaseDetectionFailedException that aborts construction.
            LoadDeviceInfo();

            mRawFrames = [];

            // Writes every key/value pair of every link's info to the trace, one line per pair.
            foreach (var i in Info)
            {
                foreach (KeyValuePair<string, string> kvp in i)
                {
                    ApiTrace.Message($"{kvp.Key}: {kvp.Value}");
                }
            }

            mLocalStorageManager = localStorageManager;
            // The memory manager needs the opened links, so it is created only after
            // LoadDeviceInfo has run.
            mDeviceMemoryManager = new LinkSensorMemoryManager(mLocalStorageManager.MemoryEnabled);
            for (int i = 0; i < mLinkComms.Length; i++)
            {
                mDeviceMemoryManager.InitialRead(mLinkComms[i], DSType);
                TrignoConfiguration.LINK_TRANSMISSION_MODE mode = TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT;
                // Replaces the default mode with the stored mode only when GetLinkMode reports
                // success. The device type arrays are passed by ref and may be replaced as well.
                if (mDeviceMemoryManager.GetLinkMode(mLinkComms[i], ref mode, ref mANTdevices[i], ref mBLEdevices[i]))
                {
                    mLinkModes[i] = mode;
                }
            }
            // Stored system state is keyed by the first link's hash code. With a null storage
            // manager this step is skipped.
            mLocalStorageManager?.LoadSystemStateFromStorage(mDeviceMemoryManager, mLinkComms[0].GetHashCode());
        }

        /// <summary>
        /// For each link this applies the default mode, opens and flushes the link, and records
        /// hardware name, firmware version and link serial into one Info dictionary. It returns the
        /// first link's dictionary, or an empty one when there are no links.
        /// </summary>
        protected override Dictionary<string, string> LoadDeviceInfo()
        {
            try
            {
                for (int l = 0; l < mLinkComms.Length; l++)
                {
                    if (l < 1) //First link is set to ANT by default
                    {
                        mLinkModes[l] = TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT;
                    }
                    else //Others are set to BLE by default
                    {
                        mLinkModes[l] = TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_High_Data_Rate;
                        // BLE links start out searching for these two device types until
                        // SetBTDevices or the stored memory replaces them.
                        mBLEdevices[l] =
                        [
                            SensorTrignoLinkBT.BT_DEVICE_TYPE.VO2_MASK,
                            SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_SENSOR_UNUSED
                        ];
                    }
                    // The configuration is applied before Open, and the flush drops any bytes left
                    // from earlier use of the port.
                    LinkUtils.SetTrignoLinkConfiguration(mLinkModes[l], AllowUnsynchronizedData, ref mLinkComms[l]);
                    mLinkComms[l].Open();
                    _ = mLinkComms[l].Flush();

                    var dic = new Dictionary<string, string>();
                    dic.Add("Hardware Name", mLinkComms[l].HardwareDeviceName);
                    // keepOpen leaves the port open for the board id query that follows.
                    string fullVersion = GetFirmwareVersion(l, keepOpen: true);
                    dic.Add("Current Firmware Version", fullVersion);

                    int sLen;
                    byte[] buf = new byte[10];
                    if (mLinkComms[l].SendCommandWithReply(PACKET_TYPE.READ_AVANTI_BOARD_ID, 0, buf, out sLen) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                    {
                        ApiTrace.Message("Could not acquire link serial address.");
                        dic.Add("Link ID", "");
                    }
                    else
                    {
                        // The first three reply bytes form a big-endian serial. For example
                        // {0x01,0x02,0x03} gives 66051.
                        uint linkSerial = ((uint)buf[0] << 16) | ((uint)buf[1] << 8) | ((uint)buf[2]);
                        dic.Add("Link ID", linkSerial.ToString());
                    }

                    Info.Add(dic);

                    // Updates the firmware flag for this link using the version string that was
                    // just read.
                    UpdateDataSourceErrors(l, fullVersion);
                }
            }
            catch
            {
                // Every failure inside the loop, including a firmware read error, is reported as
                // this one exception, so the original cause is not passed on.
                throw new BaseDetectionFailedException("Failed to find a base. Check the USB and base power connections.");
            }

            if (Info.Count > 0)
            {
                return Info.First();
            }
            else
            {
                return [];
            }
        }
        /// <summary>
        /// Queries the firmware bytes and formats them in pairs. Each byte's decimal text is
        /// reparsed as hex, so the digits print unchanged: bytes {1,4,2,0,3,7} become "01-04 |
        /// 02-00 | 03-07".
        /// </summary>
        internal override string GetFirmwareVersion(int linkIndex, int firmwareVersionLength = 6, bool keepOpen = false)
        {
            int sLen;
            byte[] firmware = new byte[firmwareVersionLength];
            if (mLinkComms[linkIndex].SendCommandWithReply(PACKET_TYPE.GET_FIRMWARE_VERSION, 0, firmware, out sLen, false, keepOpen) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
            {
                throw new BaseDetectionFailedException("Failed to acquire base firmware version.");
            }
            var fwUi = new StringWriter();
            for (int i = 0; i < firmware.Length; i += 2)
            {
                byte[] fwHex = [byte.Parse(firmware[i].ToString(), System.Globalization.NumberStyles.HexNumber), byte.Parse(firmware[i + 1].ToString(), System.Globalization.NumberStyles.HexNumber)];
                fwUi.Write(BitConverter.ToString(fwHex));
                if (i + 2 < firmware.Length)
                {
                    fwUi.Write(" | ");
                }
            }
            return fwUi.ToString();
        }
        internal override void UpdateDataSourceErrors(int deviceIndex, string fullFirmwareVersion)
        {
            // Only the first five characters are compared, which is the first pair in the format
            // above, such as "01-04".
            string firmwareVersion = fullFirmwareVersion[..5];
            // This is the index, in the full version list, of the last entry in the available
            // list, and serves as the current reference.
            int currentFirmwareIndex = FirmwareVersions.LinkFirmwareVersions.GetLinkFirmwareVersions().IndexOf(FirmwareVersions.LinkFirmwareVersions.GetAvailableLinkFirmwareVersions().Last());
            var itemIndex = FirmwareVersions.LinkFirmwareVersions.GetLinkFirmwareVersions().FindIndex(fw =>
            {
                return fw.ToString() == firmwareVersion;
            });
            // A version found at a lower index than the reference raises NewFirmwareAvailable. An
            // unknown version (index -1) or any later one clears it.
            if (itemIndex < currentFirmwareIndex && itemIndex != -1)
            {
                mErrors.Add(DataSourceError.NewFirmwareAvailable);
            }
            else
            {
                mErrors.Remove(DataSourceError.NewFirmwareAvailable);
            }
        }

        /// <summary>
        /// Fails fast if any component lacks a configuration. It then writes each link's mode and
        /// sensor memory, builds a frame builder for every component, and finally prunes or
        /// commands sensors according to their selection state.
        /// </summary>
        internal override void ConfigureComponents()
        {
            // The component loop runs once per link, so memory info is refreshed once for each
            // link before that link's mode and memory are written.
            for (int j = 0; j < mLinkComms.Length; j++)
            {
                foreach (var comp in Components)
                {
                    if (comp.Configuration == null)
                    {
                        throw new ComponentException("Error: No/Incorrect configuration applied to Trigno Link sensor.");
                    }
                    UpdateMemoryComponentInfo(comp.Sid);
                }
                mDeviceMemoryManager.UpdateLinkMode(mLinkComms[j], mLinkModes[j], mANTdevices[j], mBLEdevices[j]);
                mDeviceMemoryManager.UpdateDeviceMemory(mLinkComms[j], null);
            }

            // Builders are rebuilt from scratch so that frame state left from an earlier run is
            // not reused.
            mRawFrames.Clear();
            foreach (var comp in Components)
            {
                mRawFrames.Add(comp.Id, new RfFrameBuilder(1, 0, comp.Id));
                if (comp is SensorTrignoLinkBT btSensor)
                {
                    // A BLE sensor still Available is deselected and removed. Any other BLE sensor
                    // gets its configuration command on its own link.
                    if (btSensor.State == SelectionState.Available)
                    {
                        RemoveLinkComponent(comp);
                    }
                    else
                    {
                        LinkUtils.SendBLECommand(ref mLinkComms[btSensor.DeviceIdx], comp as SensorTrignoLinkBT);
                    }
                }
                else if (comp.State != SelectionState.Allocated)
                {
                    RemoveLinkComponent(comp);
                }
            }
            UpdateSystemStateLocalStorage();
        }

        /// <summary>
        /// Drops the builders of current components and saves their memory info. Builders of
        /// components that are no longer registered stay in mRawFrames.
        /// </summary>
        internal override void UnconfigureComponents()
        {
            foreach (var comp in Components)
            {
                mRawFrames.Remove(comp.Id);
                UpdateMemoryComponentInfo(comp.Sid);
            }
            UpdateSystemStateLocalStorage();
        }

        internal override void ConfigureDatasource()
        {

        }

        internal void SetDoubleTime(bool DoubleTimeIsActive)
        {
            mTrignoDoubleTime = DoubleTimeIsActive;
        }

        /// <summary>
        /// Empties the component registry on a worker thread. Links and memory are left as they
        /// are.
        /// </summary>
        internal override async Task Destroy()
        {
            await Task.Run(() =>
            {
                //Remove All instances of sensor component from the registry.

                foreach (var comp in ComponentRegistry)
                {
                    _ = ComponentRegistry.TryRemove(comp.Key, out _);
                }
            });
        }

        /// <summary>
        /// An Allocated component becomes Available and returns true. An already Available one also
        /// returns true, while an Invalid one and any other state return false.
        /// </summary>
        internal override async Task<bool> DisableSelectedComponent(Component component)
        {
            if (component.State == SelectionState.Allocated)
            {
                component.State = SelectionState.Available;
                return true;
            }
            else if (component.State == SelectionState.Available)
            {
                ApiTrace.Message("Error, component is already deselected");
                return true;
            }
            else if (component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, cannot disable an invalid component");
            }
            return false;
        }

        /// <summary>
        /// An Available component becomes Allocated. Allocated returns true and Invalid returns
        /// false, while any other state throws ComponentException.
        /// </summary>
        internal override async Task<bool> EnableSelectedComponent(Component component)
        {
            if (component.State == SelectionState.Invalid)
            {
                ApiTrace.Message("Error, component was found in an invalid state.");
                return false;
            }
            else if (component.State == SelectionState.Available)
            {
                component.State = SelectionState.Allocated;
                return true;
            }
            else if (component.State == SelectionState.Allocated)
            {
                ApiTrace.Message("Error, component is already selected");
                return true;
            }
            else
            {
                throw new ComponentException("Error, could not select component.");
            }
        }

        /// <summary>
        /// Starts one streaming reader per link and blocks until all of them end. A reader ends
        /// when mRun is cleared, on a read failure, or when it cannot start.
        /// </summary>
        internal override async Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string, string)> outOfDateSensors, CancellationTokenSource cts)
        {
            ConcurrentBag<Task> readers = [];
            // Parallel.For returns only after every body has run, so all reader tasks are added
            // before WaitAll; the bodies add at the same time, hence the thread-safe bag.
            _ = Parallel.For(0, LinkCount, (index) =>
            {
                ApiTrace.Message($"Starting Link reader {index}");
                readers.Add(Task.Run(() =>
                {
                    ReadLinkFrames(outputQueue, RunMode.StreamData, index).Wait(); // This is the technical call to start streaming
                }));
                ApiTrace.Message($"Finished Link reader {index}");
            });
            // Cancelling after every reader has returned tells the token's listeners that reading
            // is over. A token that was already cancelled is left untouched.
            Task.WaitAll([.. readers]);
            if (!cts.IsCancellationRequested)
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// Runs one link in the given mode until mRun is cleared or a scan times out. Each packet's
        /// type selects how its buffer is decoded: found-sensor replies update components, and data
        /// packets go through alignment to ProcessFrame.
        /// </summary>
        internal async Task ReadLinkFrames(BlockingCollection<FwFrame> outputQueue, RunMode mode, int linkIndex)
        {
            BaseComms link = mLinkComms[linkIndex];
            // A link that cannot be opened clears the shared mRun, which also stops the loops of
            // other links that are already running.
            if (!link.IsOpen && !link.Open())
            {
                ApiTrace.Message($"Could not open a connection to Trigno Link unit {linkIndex}");
                mRun = false;
                return;
            }

            // Scans push the full link configuration. Streaming only reads back the configuration
            // set at scan or configure time.
            if (mode != RunMode.StreamData)
            {
                LinkUtils.SetTrignoLinkConfiguration(mLinkModes[linkIndex], AllowUnsynchronizedData, ref link);
            }
            else
            {
                LinkUtils.GetConfiguration(mLinkModes[linkIndex], ref link);
            }
            mOutputQueue = outputQueue;

            var sw = new Stopwatch();
            bool done = false;
            // Sized for the largest frame ReadFrame can fill. sLen tells how much of it is valid
            // for each packet.
            byte[] buf = new byte[257];
            mRun = true;

            // Each case starts the link in its mode, and false means the link did not start.
            switch (mode)
            {
                case RunMode.ScanBT:
                    done = link.LinkBTScan(mBLEdevices[linkIndex]);
                    break;
                case RunMode.ScanANT:
                    done = link.LinkANTScan(mANTdevices[linkIndex]);
                    break;
                case RunMode.StreamData:
                    done = link.StartWithNoTriggers();
                    break;
            }

            // The scan timeout is measured from this point, and it only matters in the two scan
            // modes.
            sw = Stopwatch.StartNew();
            if (!done)
            {
                ApiTrace.Message($"Could not start Trigno Link unit {linkIndex}");
                mRun = false;
                _ = link.Flush();
                _ = link.Close();
                return;
            }

            // Each reader keeps its own pending sample tails: a sensor streams on one link only,
            // and the readers of several links run at the same time.
            var IncompletePackets = new Dictionary<Guid, (byte[], int)>();
            // This shared state is written by every reader, so the last reader to finish sets it
            // back to NONE.
            DatasourceState = EXCLUSIVE_STATE.STREAMING;
            while (mRun)
            {
                // Scans end once the elapsed time passes AdaptiveScanTime seconds. For example,
                // with a value of 10 the loop stops after about 10000 ms, and mRun is cleared for
                // every link.
                if (mode != RunMode.StreamData && sw.ElapsedMilliseconds > AdaptiveScanTime * 1000.0)
                {
                    sw.Reset();
                    mRun = false;
                }

                PACKET_TYPE packetType;
                int sLen;
                // Any read failure stops and closes the link and returns without the stop step
                // after the loop, releasing the data source as that step does.
                if (link.ReadFrame(out packetType, out sLen, buf) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    ApiTrace.Message($"Error reading frame, data collection stopping for Trigno Link unit {linkIndex}");
                    link.Stop();
                    _ = link.Close();
                    mRun = false;
                    DatasourceState = EXCLUSIVE_STATE.NONE;
                    return;
                }

                // packetNum and timestamp receive their values from AlignFrame. The raw values are
                // the packet's own counters.
                int rawPacketNum;
                ushort rawTimestamp;
                uint packetNum = 0;
                ushort timestamp = 0;
                switch (packetType)
                {
                    // The reply holds a big-endian sensor number in bytes 0-1, the type in byte 2
                    // and the RSSI in byte 3.
                    case PACKET_TYPE.FOUND_ANT_SENSOR_RESPONSE:
                        uint antsensorId = (uint)buf[0] << 8;
                        antsensorId += buf[1];

                        // A sensor number already registered as an ANT component only has its RSSI
                        // refreshed.
                        bool exists = false;
                        foreach (var c in Components)
                        {
                            if (c is not SensorTrignoLinkANT a)
                            {
                                continue;
                            }

                            if (a.SensorNumber == antsensorId)
                            {
                                a.RSSI = buf[3];
                                exists = true;
                            }
                        }
                        if (!exists)
                        {
                            SensorTrignoLink comp;
                            // A found type of 17 is registered as type 11. Any other type is used
                            // as given.
                            if (buf[2] == 17)
                            {
                                comp = CreateComponent(linkIndex, antsensorId, (byte)11, buf[3]);
                            }
                            else
                            {
                                comp = CreateComponent(linkIndex, antsensorId, buf[2], buf[3]);
                            }
                            // A new ANT sensor is allocated and selected on its link at once, with
                            // no slot check.
                            comp.State = SelectionState.Allocated;
                            LinkUtils.SelectSensor(comp, ref mLinkComms[linkIndex]);
                        }
                        break;

                    case PACKET_TYPE.FOUND_BLE_SENSOR_RESPONSE:
                        // The MAC is the first six bytes read big-endian. Type, RSSI and a
                        // three-byte sticker number follow in bytes 6 to 10.
                        ulong macAddress = ((ulong)buf[0] << 40) + ((ulong)buf[1] << 32) + ((ulong)buf[2] << 24) + ((ulong)buf[3] << 16) + ((ulong)buf[4] << 8) + buf[5];

                        // A MAC already registered as a BT component only gets its RSSI updated.
                        var sender = (SensorTrignoLinkBT)Components.FirstOrDefault(x => x is SensorTrignoLinkBT && ((SensorTrignoLinkBT)x).MACAddress == macAddress);

                        //if the sensor has already been observed in the scan, need to update its RSSI
                        if (sender != null)
                        {
                            sender.RSSI = buf[7];
                        }
                        else //otherwise create and add it
                        {
                            int stickerNumber = (buf[8] << 16) + (buf[9] << 8) + (buf[10] << 0);
                            // A found type of 17 is stored as type 11, as on the data path.
                            SensorTrignoLink comp = CreateComponent(linkIndex, macAddress, buf[6] == 17 ? (byte)11 : buf[6], buf[7], stickerNumber);


                            // A new BLE sensor is allocated only while allocated sensors on this
                            // link are fewer than its slot limit and its address is not
                            // blacklisted; otherwise it is removed right after creation.
                            if (Components.Count(x => x.State == SelectionState.Allocated && x.DeviceIdx == linkIndex) < SupportedNumberOfSlots(linkIndex) && !mBLE_BlacklistedSensors.Contains(macAddress))
                            {
                                // The stopwatch pauses while the scan is halted to select the
                                // sensor. Each allocation extends the scan by 5 seconds, and the
                                // scan restarts only if time is left: found at 4 s with a limit of
                                // 10, the limit becomes 15 and 11 s remain.
                                sw.Stop();
                                link.StopLinkScan(true);
                                LinkUtils.SelectSensor(comp, ref mLinkComms[linkIndex]);
                                comp.State = SelectionState.Allocated;
                                AdaptiveScanTime += 5;

                                if (AdaptiveScanTime - (int)(sw.ElapsedMilliseconds / 1000d) > 0)
                                {
                                    _ = link.LinkBTScan(mBLEdevices[linkIndex]);
                                    sw.Start();
                                }
                            }
                            else
                            {
                                // The created component is removed again, so a rejected sensor
                                // does not stay in the registry.
                                ApiTrace.Message($"Attempted to add a sensor that would have exceeded the current available bandwidth. Ignoring the connection of Sensor: {comp.Id}");
                                RemovePhysicalComponent(comp);
                            }
                        }
                        break;

                    case (PACKET_TYPE.UNEXPECTED_BLE_SENSOR_DISCONNECT):
                        // The MAC uses the same six-byte big-endian layout as the found reply.
                        macAddress = ((ulong)buf[0] << 40) + ((ulong)buf[1] << 32) + ((ulong)buf[2] << 24) + ((ulong)buf[3] << 16) + ((ulong)buf[4] << 8) + buf[5];
                        var lostComp = GetBTSensorByMACaddress(macAddress);
                        // The lost event is raised even when no registered sensor has this MAC.
                        // The id is recorded only for a known sensor.
                        ProcessComponentEvent(ComponentEvent.Lost, lostComp);


                        if (lostComp != null)
                        {
                            DroppedBLESensors.Add(lostComp.Id);
                        }
                        break;

                    // ANT data holds the packet number in bytes 0-1, the timestamp in 2-3, the
                    // sensor number in 4-5 and the type in 6. The payload is the remaining sLen -
                    // 7 bytes from byte 7.
                    case PACKET_TYPE.ANT_SENSOR_DATA:
                        rawPacketNum = buf[0] << 8;
                        rawPacketNum += buf[1];
                        rawTimestamp = (ushort)(buf[2] << 8);
                        rawTimestamp += buf[3];

                        antsensorId = (uint)buf[4] << 8;
                        antsensorId += buf[5];
                        // Type 17 is mapped to 11, as when the sensor was found.
                        Guid antID = CreateSensorGUID(antsensorId, buf[6] == 17 ? 11 : buf[6]);
                        // The payload is passed on only when AlignFrame accepts the packet. The
                        // sensor's SensorDelay comes from the component with the rebuilt id.
                        if (TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_LINK, antID, rawPacketNum, rawTimestamp, ref packetNum, ref timestamp, Components.Where(x => x.Id == antID).FirstOrDefault().SensorDelay, false))
                        {
                            ProcessFrame(linkIndex, antID, packetNum, timestamp, [.. buf.Skip(7)], sLen - 7);
                        }
                        break;
                    // BLE data uses the same counters in bytes 0-3, the MAC in bytes 4-9 and the
                    // type in byte 10. The payload starts at byte 11.
                    case PACKET_TYPE.BLE_SENSOR_DATA:
                        rawPacketNum = buf[0] << 8;
                        rawPacketNum += buf[1];
                        rawTimestamp = (ushort)(buf[2] << 8);
                        rawTimestamp += buf[3];

                        macAddress = ((ulong)buf[4] << 40) + ((ulong)buf[5] << 32) + ((ulong)buf[6] << 24) + ((ulong)buf[7] << 16) + ((ulong)buf[8] << 8) + buf[9];
                        var bleID = buf[10] == 17 ? CreateSensorGUID(macAddress, 11) : CreateSensorGUID(macAddress, buf[10]);

                        // Data arriving again means the sensor is no longer considered dropped.
                        if (DroppedBLESensors.Contains(bleID))
                        {
                            _ = DroppedBLESensors.Remove(bleID);
                        }

                        // Avanti packets (type 12) keep their own pending buffer under the same
                        // key and are handled further down. Only other types complete a tail from
                        // the previous packet here.
                        if (buf[10] != 12 && IncompletePackets.ContainsKey(bleID))
                        {
                            (byte[] incompleteBytes, int incompleteCount) = IncompletePackets[bleID];
                            // Copies the tail first, then the first incompleteCount payload bytes.
                            // For example, a 10-byte tail missing 4 bytes becomes a 14-byte
                            // sample.
                            var concattedBytes = new byte[incompleteBytes.Length + incompleteCount];
                            Array.Copy(incompleteBytes, 0, concattedBytes, 0, incompleteBytes.Length);
                            Array.Copy(buf, 11, concattedBytes, incompleteBytes.Length, incompleteCount);
                            // Shifts the rest of the payload left over the borrowed bytes and
                            // shortens sLen to match. With sLen 30 and 4 borrowed, bytes 15-29
                            // move to 11-25 and sLen becomes 26.
                            if (sLen - (11 + incompleteCount) >= 0)
                            {
                                Array.Copy(buf, 11 + incompleteCount, buf, 11, sLen - (11 + incompleteCount));
                                sLen -= incompleteCount;
                            }
                            IncompletePackets.Remove(bleID);
                            // For these types the merged sample drops its first two bytes and
                            // needs a positive embedded timestamp. That timestamp is passed to the
                            // AlignFrame overload that accepts it.
                            if (buf[10] == 9 || buf[10] == 10 || buf[10] == 11)
                            {
                                if (concattedBytes.Length != 0)
                                {
                                    var sliced = concattedBytes.Skip(2).ToArray();
                                    int ripped = SensorTrignoLinkMoticon.RipTimestamp(sliced);
                                    if (ripped > 0)
                                    {
                                        if (TimeAlignmentUtility.AlignFrame(bleID, ripped, rawPacketNum, rawTimestamp, ref packetNum, ref timestamp, Components.Where(x => x.Id == bleID).FirstOrDefault().SensorDelay))
                                        {
                                            ProcessFrame(linkIndex, bleID, packetNum, timestamp, sliced, sliced.Length);
                                        }
                                    }
                                }
                            }
                            else
                            {

                                if (TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_LINK, bleID, rawPacketNum, rawTimestamp, ref packetNum, ref timestamp, Components.Where(x => x.Id == bleID).FirstOrDefault().SensorDelay, false))
                                {
                                    ProcessFrame(linkIndex, bleID, packetNum, timestamp, [.. buf.Skip(11)], sLen - 11);
                                }
                            }
                        }
                        // Avanti payloads are checked against their own length byte and checksum
                        // before any sample bytes are taken.
                        if (buf[10] == 12)
                        {

                            // buf[11] counts the length byte, three more bytes, the payload and
                            // the checksum. A value below 5 leaves no payload.
                            if (buf[11] >= 5 && VerifyAvantiBLEChecksum([.. buf.Skip(11)]))
                            {
                                // The payload starts after the length byte and three more bytes,
                                // so it begins at offset 15 and holds buf[11] - 5 bytes.
                                int countStim = buf[11] - 5;
                                byte[] bufSim = new byte[countStim];
                                Array.Copy(buf, 15, bufSim, 0, countStim);


                                if (!IncompletePackets.ContainsKey(bleID))
                                {
                                    // The sensor's SampleFrequency times 0.0135 must be a whole
                                    // number, and twice that number is the frame size. For
                                    // example, 2000 gives 27, so frames are 54 bytes. A value such
                                    // as 1000 gives 13.5, which is only logged, and no buffer is
                                    // created.
                                    double delayMs = ((SensorTrignoLinkAvanti)Components.Where(x => x.Id == bleID).FirstOrDefault()).SampleFrequency() * 0.0135;
                                    int delay = (int)delayMs;

                                    if (delayMs - delay != 0)
                                    {
                                        ApiTrace.Message($"The currently negotiated Connection Interval or the requested sample rate is not currently valid for synchronization with avanti frames.");
                                    }
                                    else
                                    {
                                        IncompletePackets.Add(bleID, (bufSim, delay * 2));
                                    }
                                }
                                // Without a buffer, which happens when the rate check failed, the
                                // payload of this packet is not emitted.
                                if (IncompletePackets.ContainsKey(bleID))
                                {

                                    byte[] concattedBytes = new byte[IncompletePackets[bleID].Item1.Length + countStim];
                                    Array.Copy(IncompletePackets[bleID].Item1, concattedBytes, IncompletePackets[bleID].Item1.Length);
                                    Array.Copy(bufSim, 0, concattedBytes, IncompletePackets[bleID].Item1.Length, countStim);
                                    IncompletePackets[bleID] = (concattedBytes, IncompletePackets[bleID].Item2);
                                    // Emits frames of the fixed size while enough bytes are
                                    // buffered and keeps the rest. For example, 120 buffered bytes
                                    // with a 54-byte frame emit two frames and leave 12 bytes.
                                    while (IncompletePackets[bleID].Item2 <= IncompletePackets[bleID].Item1.Length)
                                    {
                                        // The alignment result is not checked here, and every
                                        // frame cut from one packet is aligned with that packet's
                                        // raw counters.
                                        TimeAlignmentUtility.AlignFrame(bleID, rawPacketNum, rawTimestamp, ref packetNum, ref timestamp, Components.Where(x => x.Id == bleID).FirstOrDefault().SensorDelay);
                                        byte[] buf1 = new byte[IncompletePackets[bleID].Item2];
                                        Array.Copy(IncompletePackets[bleID].Item1, buf1, IncompletePackets[bleID].Item2);
                                        ProcessFrame(linkIndex, bleID, packetNum, timestamp, buf1, IncompletePackets[bleID].Item2);
                                        byte[] buf2 = new byte[IncompletePackets[bleID].Item1.Length - IncompletePackets[bleID].Item2];
                                        Array.Copy(IncompletePackets[bleID].Item1, IncompletePackets[bleID].Item2, buf2, 0, IncompletePackets[bleID].Item1.Length - IncompletePackets[bleID].Item2);
                                        IncompletePackets[bleID] = (buf2, IncompletePackets[bleID].Item2);
                                    }
                                }

                            }
                        }
                        else if (buf[10] == 9 || buf[10] == 10 || buf[10] == 11)
                        {

                            (byte[][] Samples, byte[] IncompleteSample, int MissingBytes) = SensorTrignoLinkMoticon.PartitionData([.. buf.Skip(11)], sLen - 11);
                            // A tail is kept only when it is non-empty and lacks 0 to 254 bytes,
                            // and no more than the 246 payload bytes buf can hold past offset 11.
                            if (IncompleteSample.Length != 0 && MissingBytes >= 0 && MissingBytes < 255 && MissingBytes <= buf.Length - 11)
                            {
                                IncompletePackets.Add(bleID, (IncompleteSample, MissingBytes));
                            }

                            // Empty samples and samples without a positive embedded timestamp are
                            // skipped. The others are aligned one by one with this packet's
                            // counters.
                            foreach (byte[] sample in Samples)
                            {
                                if (sample.Length != 0)
                                {
                                    if (SensorTrignoLinkMoticon.RipTimestamp(sample) > 0)
                                    {
                                        if (TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_LINK, bleID, rawPacketNum, rawTimestamp, ref packetNum, ref timestamp, Components.Where(x => x.Id == bleID).FirstOrDefault().SensorDelay, false))
                                        {
                                            ProcessFrame(linkIndex, bleID, packetNum, timestamp, sample, sample.Length);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {

                            // All other BLE types send the whole payload from offset 11 as one
                            // frame.
                            if (TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_LINK, bleID, rawPacketNum, rawTimestamp, ref packetNum, ref timestamp, Components.Where(x => x.Id == bleID).FirstOrDefault().SensorDelay, false))
                            {
                                ProcessFrame(linkIndex, bleID, packetNum, timestamp, [.. buf.Skip(11)], sLen - 11);
                            }
                        }
                        break;
                }
            }

            // This step runs only when the loop ends normally, meaning on a scan timeout or a
            // cleared mRun. BLE scans stop with true and ANT scans with no argument.
            switch (mode)
            {
                case RunMode.ScanBT:
                    link.StopLinkScan(true);
                    break;
                case RunMode.ScanANT:
                    link.StopLinkScan();
                    break;
                case RunMode.StreamData:
                    link.Stop();
                    break;
            }

            DatasourceState = EXCLUSIVE_STATE.NONE;
        }

        /// <summary>
        /// Returns the first registered BT component with this MAC, or null when there is none.
        /// </summary>
        private SensorTrignoLinkBT GetBTSensorByMACaddress(ulong macAddress)
        {
            foreach (var comp in ComponentRegistry.Values)
            {
                if (comp is not SensorTrignoLinkANT)
                {
                    if (comp is SensorTrignoLinkBT bt)
                    {
                        if (bt.MACAddress == macAddress)
                        {
                            return comp as SensorTrignoLinkBT;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Refused with BaseUSBBusyException while a scan or stream holds the data source.
        /// Otherwise a registered sensor is deselected on its own link and removed, and an unknown
        /// one returns false.
        /// </summary>
        public bool RemoveLinkComponent(SensorTrignoLink sensor)
        {
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Data source is currently streaming or scanning");
            }
            else if (Components.Contains(sensor))
            {
                LinkUtils.DeselectSensor(sensor, ref mLinkComms[sensor.DeviceIdx]);
                RemovePhysicalComponent(sensor);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Forwards with sticker number -1, which only the MoxyBT constructor receives.
        /// </summary>
        private SensorTrignoLink CreateComponent(int linkIndex, uint sensorIdentifier, byte type, byte signalStrength)
        {
            return CreateComponent(linkIndex, sensorIdentifier, type, signalStrength, -1);
        }
        /// <summary>
        /// Builds a component whose class is chosen by its link's mode and the sensor type, applies
        /// any stored name, channel names, selection, lock and mode from device memory, and
        /// registers it. Sensors without a memory entry are added to memory as new.
        /// </summary>
        private SensorTrignoLink CreateComponent(int linkIndex, ulong sensorIdentifier, byte type, byte signalStrength, int stickerNumber = -1)
        {
            SensorTrignoLink component;
            Guid id = CreateSensorGUID(sensorIdentifier, (int)type);
            // Every sensor found on an ANT link becomes an ANT component, whatever its type byte
            // says.
            if (mLinkModes[linkIndex] == TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT)
            {
                component = new SensorTrignoLinkANT(id, type, (uint)sensorIdentifier, linkIndex, signalStrength);
                ApiTrace.Message($"ANT sensor of type {(SensorTrignoLinkANT.ANT_DEVICE_TYPE)type} was picked up in Trigno Link's scan");

            }
            else
            {
                // On BLE links the type picks the class: 9, 10 and 11 build a Moticon, 12 an
                // Avanti, 4 a VO2 and 1 a MoxyBT. Any other type builds a plain BT sensor.
                if (type == 9 ||
                type == 10 ||
                type == 11)
                {
                    component = new SensorTrignoLinkMoticon(id, type, sensorIdentifier, linkIndex, signalStrength);
                }
                else if (type == 12)
                {
                    component = new SensorTrignoLinkAvanti(id, type, sensorIdentifier, linkIndex, signalStrength);
                }
                else if (type == 4)
                {
                    component = new SensorTrignoLinkVO2(id, type, sensorIdentifier, linkIndex, signalStrength);
                }
                else if (type == 1)
                {
                    component = new SensorTrignoLinkMoxyBT(id, stickerNumber, type, sensorIdentifier, linkIndex, signalStrength);
                }
                else
                {
                    component = new SensorTrignoLinkBT(id, type, sensorIdentifier, linkIndex, signalStrength);
                }
                ApiTrace.Message($"BLE sensor of type {(SensorTrignoLinkBT.BT_DEVICE_TYPE)type} was picked up in Trigno Link's scan");
            }



            // An id that is already registered leads to RemovePhysicalComponent being called with
            // the new component before it is added.
            if (ComponentRegistry.ContainsKey(id))
            {
                RemovePhysicalComponent(component);
            }
            // Memory entries are grouped by the link's hash code and keyed by the low 24 bits of
            // Sid.
            var key = mLinkComms[linkIndex].GetHashCode();
            if (mDeviceMemoryManager.MemoryComponentInformation.ContainsKey(key))
            {
                int sid = component.Sid & 0x00ffffff;
                if (mDeviceMemoryManager.MemoryComponentInformation[key].ContainsKey(sid))
                {
                    var memoryEntry = mDeviceMemoryManager.MemoryComponentInformation[key][sid] as LinkSensorMemoryEntry;
                    if (!string.IsNullOrEmpty(memoryEntry.Name))
                    {
                        component.FriendlyName = memoryEntry.Name;
                    }
                    // Restores channel names up to the shorter of the two lists, and none when the
                    // stored list is null.
                    for (int i = 0; i < component.Chans.Count() && i < memoryEntry.ChannelNames?.Count(); i++)
                    {
                        component.Chans[i].Name = memoryEntry.ChannelNames[i];
                    }
                    component.IsSelected = memoryEntry.IsSelected;

                    var sensorInfo = mDeviceMemoryManager.GetMemorySensorData(memoryEntry);
                    // The high bit of byte 1 is the memory lock and the low seven bits are the
                    // link mode. For example, 0x85 gives a locked sensor with mode 5.
                    component.Properties.mMemoryLock = sensorInfo[1] >= 0x80;
                    component.LinkMode = (byte)(sensorInfo[1] & 0x7f);
                }
                else
                {
                    mDeviceMemoryManager.NewSensor(component, mLinkComms[linkIndex]);
                }
            }
            else
            {
                mDeviceMemoryManager.NewSensor(component, mLinkComms[linkIndex]);
            }


            // Registration happens last, so the component is already filled in from memory when it
            // becomes visible.
            AddPhysicalComponent(component);
            return component;
        }

        /// <summary>
        /// Adds the samples to the sensor's builder and publishes a frame only when the builder
        /// reports that it is complete. linkOffset is not used.
        /// </summary>
        private void ProcessFrame(int linkOffset, Guid sensorId, uint frameNumber, int frameOffset, byte[] buf, int count)
        {
            if (AddData(sensorId, frameNumber, frameOffset, buf, count))
            {
                mOutputQueue.Add(GetData(sensorId));
            }
        }

        public bool AddData(Guid sensorId, uint frameNum, int frameOffset, byte[] data, int count)
        {
            // A builder takes its first frame number and offset from the first data it receives
            // after creation or reset.
            if (mRawFrames[sensorId].NeedsInit)
            {
                mRawFrames[sensorId].Init(frameNum, frameOffset);
            }

            // The slot is the sensor's position in the registry's current key list. A sensor that
            // is not registered gets -1.
            var keys = ComponentRegistry.Keys.ToList();
            int slot = keys.IndexOf(sensorId);
            return mRawFrames[sensorId].AddFrameData(data, slot: slot, count: count);
        }

        /// <summary>
        /// Throws if ConfigureComponents did not create a builder for this id.
        /// </summary>
        public TrignoFrame GetData(Guid sensorId)
        {
            return mRawFrames[sensorId].GetTrignoFrame(DSType);
        }

        /// <summary>
        /// Creates sensor ID that is unique for a particular sensor and sensor type combination.
        /// This sensor ID is used to determine selected sensors and their IDs should always be
        /// consistent.
        /// </summary>
        /// <param name="sid">sensor ID</param>
        /// <param name="type">sensor type</param>
        /// <returns></returns>
        public Guid CreateSensorGUID(int sid, int type)
        {
            // The int is sign-extended, so a negative sid gives a different id than its unsigned
            // bit pattern.
            return CreateSensorGUID((ulong)sid, type);
        }

        /// <summary>
        /// Creates sensor ID that is unique for a particular sensor and sensor type combination.
        /// This sensor ID is used to determine selected sensors and their IDs should always be
        /// consistent.
        /// </summary>
        /// <param name="sid">sensor ID</param>
        /// <param name="type">sensor type</param>
        /// <returns></returns>
        public Guid CreateSensorGUID(ulong sid, int type)
        {

            // The 16-byte id holds the eight sid bytes, then the four type bytes, in the machine's
            // byte order, followed by four zero bytes. The same sid with a different type
            // therefore gives a different id.
            byte[] data;
            byte[] idb = BitConverter.GetBytes(sid);
            byte[] typeb = BitConverter.GetBytes(type);
            data = new byte[16];
            System.Buffer.BlockCopy(idb, 0, data, 0, idb.Length);
            System.Buffer.BlockCopy(typeb, 0, data, idb.Length, typeb.Length);
            return new Guid(data);
        }

        #region CTRL

        /// <summary>
        /// Clears unselected and mode-mismatched sensors, scans every link in parallel until each
        /// one's scan time ends, then adjusts link modes to the sensors that were found. It writes
        /// memory if marked, raises ScanComplete, frees the data source and saves state.
        /// </summary>
        internal override async Task<bool> ScanForComponents()
        {
            if (DatasourceState != EXCLUSIVE_STATE.NONE)
            {
                throw new BaseUSBBusyException("Base is already scanning or streaming.");
            }
            await Task.Run(() =>
            {
                // Only Allocated components survive into the new scan, so earlier selections are
                // kept and everything else is rediscovered.
                RemoveUnallocatedComponentsFromRegistry();

                // A link in ANT mode drops the BLE sensors it holds, and a BLE link its ANT
                // sensors. This is done for all links before any of them scans, because a
                // scanning link holds the data source and removal is refused then.
                foreach (var sensor in Components)
                {
                    if (mLinkModes[sensor.DeviceIdx] == TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT)
                    {
                        if (sensor is SensorTrignoLinkBT)
                        {
                            RemoveLinkComponent(sensor);
                        }
                    }
                    else if (sensor is SensorTrignoLinkANT)
                    {
                        RemoveLinkComponent(sensor);
                    }
                }

                ApiTrace.Message("Running Link to scan for devices...");
                // Each body blocks until its link's scan ends. A scan timing out on one link
                // clears the shared mRun, which also ends the other links' scans.
                _ = Parallel.For(0, LinkCount, (index) =>
                {
                    if (mLinkModes[index] == TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT)
                    {
                        DatasourceState = EXCLUSIVE_STATE.INFORMATION;
                        ReadLinkFrames(null, RunMode.ScanANT, index).Wait();
                    }
                    else
                    {
                        DatasourceState = EXCLUSIVE_STATE.INFORMATION;
                        ReadLinkFrames(null, RunMode.ScanBT, index).Wait();
                    }
                });
            });

            //enforcing moticon SSI algorithm
            List<int> bottomLinks = [];
            // Any link that holds a Moticon is switched to the high data rate and reconfigured,
            // and its index is recorded so that the next loop leaves it alone.
            foreach (var c in Components)
            {
                UpdateMemoryComponentInfo(c.Sid);
                if (c is SensorTrignoLinkMoticon && mLinkModes[c.DeviceIdx] != TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_High_Data_Rate)
                {
                    mLinkModes[c.DeviceIdx] = TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_High_Data_Rate;
                    //switch to SSI4/SSI7 on first (only connected at this point) 'active' item
                    LinkUtils.SetTrignoLinkConfiguration(mLinkModes[c.DeviceIdx], AllowUnsynchronizedData,
                    ref mLinkComms[c.DeviceIdx]);
                    bottomLinks.Add(c.DeviceIdx);
                }
            }
            // Every other BLE link not already at the low data rate is set to it and reconfigured.
            // ANT links keep their mode.
            for (int i = 0; i < mLinkComms.Length; i++)
            {
                if (mLinkModes[i] != TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT &&
                    mLinkModes[i] != TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate
                    && !bottomLinks.Contains(i))
                {
                    mLinkModes[i] = TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate;
                    //switch to SS18 if no moticons are found in the first 'active' link.
                    LinkUtils.SetTrignoLinkConfiguration(mLinkModes[i], AllowUnsynchronizedData,
                    ref mLinkComms[i]);
                }
            }
            // The check is repeated for each link, so every link is written while the manager is
            // marked for update.
            for (int i = 0; i < mLinkComms.Length; i++)
            {
                if (mDeviceMemoryManager.MarkedForUpdate)
                {
                    mDeviceMemoryManager.UpdateDeviceMemory(mLinkComms[i], null);
                }
            }
            ProcessComponentEvent(ComponentEvent.ScanComplete, null);
            // The data source is freed only after the mode changes and memory writes, so removals
            // stay refused until then.
            DatasourceState = EXCLUSIVE_STATE.NONE;
            UpdateSystemStateLocalStorage();

            return true;
        }

        /// <summary>
        /// Removes every component that is not Allocated and logs its name.
        /// </summary>
        private void RemoveUnallocatedComponentsFromRegistry()
        {
            foreach (var id in ComponentRegistry.Keys)
            {
                if (ComponentRegistry[id].State != SelectionState.Allocated)
                {
                    _ = ComponentRegistry.TryRemove(id, out var comp);
                    ApiTrace.Message($"{comp.FriendlyName} removed from the registry");
                }
            }
        }

        /// <summary>
        /// The Link has no sensor information stream, so the pipeline's information mode passes
        /// over it.
        /// </summary>
        internal override Task<bool> StreamInformation()
        {
            return Task.FromResult(true);
        }

        internal override Task<bool> StopStreamingInformation()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Only clears the flag and resets the builders. The reader loops and the link stop step
        /// finish on their own threads after this returns.
        /// </summary>
        internal override async Task StopReadFrames()
        {
            // once mRun is false, this will cause the main loop to break and
            // stop the link & resources
            mRun = false;
            foreach (var m in mRawFrames)
            {
                m.Value.Init();
            }
        }

        #endregion
        #region Custom Link Methods
        /// <summary>
        /// Throws KeyNotFoundException when the id is not registered.
        /// </summary>
        public void ChangeComponentName(Guid id, string name)
        {
            ComponentRegistry[id].FriendlyName = name;
        }

        /// <summary>
        /// Passes every link and every current component to LinkUtils in one call.
        /// </summary>
        public bool ZeroSensors()
        {
            return LinkUtils.ZeroBLESensors(ref mLinkComms, Components.ToArray());
        }

        public TrignoConfiguration.LINK_TRANSMISSION_MODE GetLinkMode(int linkIndex)
        {
            return mLinkModes[linkIndex];
        }

        /// <summary>
        /// A request for the high data rate is stored as the low data rate. A later scan promotes
        /// links holding a Moticon to the high rate. Always returns true.
        /// </summary>
        public bool SetLinkMode(int linkIndex, TrignoConfiguration.LINK_TRANSMISSION_MODE mode)
        {
            if (mode == TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_High_Data_Rate)
            {
                mLinkModes[linkIndex] = TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate;
            }
            else
            {
                mLinkModes[linkIndex] = mode;
            }
            return true;
        }

        /// <summary>
        /// These are the allocation limits that the BLE scan path checks: 14 for ANT, 6 for the low
        /// data rate and 3 for the high data rate. Any other mode gives 0, so nothing can be
        /// allocated.
        /// </summary>
        public int SupportedNumberOfSlots(int linkIndex)
        {
            switch (mLinkModes[linkIndex])
            {
                case TrignoConfiguration.LINK_TRANSMISSION_MODE.ANT:
                    return 14;
                case TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_Low_Data_Rate:
                    return 6;

                case TrignoConfiguration.LINK_TRANSMISSION_MODE.BLE_High_Data_Rate:
                    return 3;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Explicit interface method, which sits alongside the public LinkCount field of the same
        /// name.
        /// </summary>
        int ITrignoLinkManager.LinkCount()
        {
            return mLinkComms.Length;
        }

        /// <summary>
        /// Both getters return copies, so callers cannot change the stored arrays.
        /// </summary>
        public SensorTrignoLinkANT.ANT_DEVICE_TYPE[] GetANTDevices(int linkIndex) => mANTdevices[linkIndex].ToArray();

        public SensorTrignoLinkBT.BT_DEVICE_TYPE[] GetBTDevices(int linkIndex) => mBLEdevices[linkIndex].ToArray();

        /// <summary>
        /// Removes duplicates and keeps the first occurrence of each type in order. An empty result
        /// returns false and leaves the previous list in place.
        /// </summary>
        public bool SetANTDevices(int linkIndex, SensorTrignoLinkANT.ANT_DEVICE_TYPE[] devices)
        {
            var validDevices = new List<SensorTrignoLinkANT.ANT_DEVICE_TYPE>();
            foreach (var device in devices)
            {
                if (!validDevices.Contains(device))
                {
                    validDevices.Add(device);
                }
            }
            if (validDevices.Count < 1)
            {
                return false;
            }
            else
            {
                mANTdevices[linkIndex] = [.. validDevices];
                return true;
            }
        }

        /// <summary>
        /// Copies the list as given, duplicates included. An empty list returns false and keeps the
        /// previous one.
        /// </summary>
        public bool SetBTDevices(int linkIndex, SensorTrignoLinkBT.BT_DEVICE_TYPE[] devices)
        {
            var validDevices = new List<SensorTrignoLinkBT.BT_DEVICE_TYPE>();
            foreach (var device in devices)
            {
                validDevices.Add(device);
            }
            if (validDevices.Count < 1)
            {
                return false;
            }
            else
            {
                mBLEdevices[linkIndex] = [.. validDevices];
                return true;
            }
        }

        /// <summary>
        /// Applies the same frequency settings to every link.
        /// </summary>
        internal void SetFrequencies(int baseId, int frequencySetIndex, int countrySelector1, int countrySelector2, int channelGroup, bool isCentro = false)
        {
            for (int i = 0; i < mLinkComms.Length; i++)
            {
                LinkUtils.SetTrignoFrequencies(ref mLinkComms[i], baseId, frequencySetIndex, countrySelector1, countrySelector2, channelGroup, isCentro);
            }
        }

        public bool SetBLEchannelMap(int linkIndex, bool[] channels)
        {
            return LinkUtils.SetBLEchannelMap(ref mLinkComms[linkIndex], channels);
        }

        /// <summary>
        /// Only four exact combinations of values select a set. Any other combination returns false
        /// and sends nothing.
        /// </summary>
        public bool SetBLEfrequencySet(int channelType, int pairId, int country, int frequencyOffset)
        {
            for (int i = 0; i < mLinkComms.Length; i++)
            {
                // Only these four exact value groups map to a set; the first match sets it on
                // every link and returns.
                if (channelType == 0x02 && pairId == 0x0F && country == 0x34 && frequencyOffset == 0x4A)
                {
                    return SetBLEfrequencySet(TrignoConfiguration.FREQUENCY_SETS.A);
                }
                else if (channelType == 0x02 && pairId == 0x0E && country == 0x14 && frequencyOffset == 0x2A)
                {
                    return SetBLEfrequencySet(TrignoConfiguration.FREQUENCY_SETS.B);
                }
                else if (channelType == 0x2F && pairId == 0x38 && country == 0x45 && frequencyOffset == 0x4A)
                {
                    return SetBLEfrequencySet(TrignoConfiguration.FREQUENCY_SETS.C);
                }
                else if (channelType == 0x02 && pairId == 0x08 && country == 0x3E && frequencyOffset == 0x4A)
                {
                    return SetBLEfrequencySet(TrignoConfiguration.FREQUENCY_SETS.D);
                }
            }
            return false;
        }

        /// <summary>
        /// For OPTIMIZED and A to D, every link is updated and the result is true only if all of
        /// them succeed. Any other value returns true without sending anything.
        /// </summary>
        public bool SetBLEfrequencySet(TrignoConfiguration.FREQUENCY_SETS freqSet)
        {
            bool responce = true;
            if (freqSet is TrignoConfiguration.FREQUENCY_SETS.OPTIMIZED or
                TrignoConfiguration.FREQUENCY_SETS.A or
                TrignoConfiguration.FREQUENCY_SETS.B or
                TrignoConfiguration.FREQUENCY_SETS.C or
                TrignoConfiguration.FREQUENCY_SETS.D)
            {
                for (int i = 0; i < mLinkComms.Length; i++)
                {
                    responce &= LinkUtils.SetBLEFrequencySet(ref mLinkComms[i], freqSet);
                }
            }
            return responce;

        }

        public bool[] GetBLEchannelMap(int linkIndex)
        {
            return LinkUtils.GetBLEchannelMap(ref mLinkComms[linkIndex]);
        }

        /// <summary>
        /// Sends a zero-length enter-DFU command with a comm reset, reports the port in use, and
        /// blocks the calling thread for 10 seconds before returning.
        /// </summary>
        public bool EnterDFUMode(int linkIndex, ref string commPort)
        {
            const int length = 0;
            byte[] buf = [];
            int resLength;
            if (mLinkComms[linkIndex].SendCommandWithReply(PACKET_TYPE.ENTER_DFU_MODE, length, buf, out resLength, commReset: true) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
            {
                ApiTrace.Message("Failed to enter DFU mode on Trigno Link.");
                return false;
            }
            commPort = mLinkComms[linkIndex].HardwareDevicePort;
            Thread.Sleep(10000);
            return true;
        }

        /// <summary>
        /// The flash is erased only if deleting local storage succeeded, because the &amp;&amp;
        /// stops at the first false.
        /// </summary>
        public override bool EraseMemory(int linkIndex)
        {
            return mLocalStorageManager.DeleteSystemStateStorage() && mLinkComms[linkIndex].EraseFlash() == BaseComms.SEND_COMMAND_RESULT.SUCCESS;
        }

        /// <summary>
        /// Renames the first channel with this internal name on the first sensor with this Sid. It
        /// returns false when the name is unchanged or nothing matches.
        /// </summary>
        public bool ChangeChannelName(int sensorId, string internalName, string name)
        {
            foreach (var sensor in Components)
            {
                if (sensor.Sid == sensorId)
                {
                    foreach (var channel in sensor.Chans)
                    {
                        if (channel.InternalName == internalName && !channel.Name.Equals(name))
                        {
                            channel.Name = name;
                            return true;
                        }
                    }
                }

            }
            return false;
        }
        /// <summary>
        /// Copies a sensor's type, lock, mode, name, channel names and selection into each link's
        /// memory entry for it. This happens only when memory is enabled and that link already has
        /// an entry for the low 24 bits of its Sid.
        /// </summary>
        public void UpdateMemoryComponentInfo(int sid)
        {
            //update memory info
            var component = Components.FirstOrDefault(c => c.Sid == sid);
            foreach (var link in mLinkComms)
            {
                int key = link.GetHashCode();
                int stid = component.Sid & 0x00ffffff;

                if (DeviceMemoryEnable && mDeviceMemoryManager.MemoryComponentInformation[key].ContainsKey(stid))
                {
                    var existingComponent = mDeviceMemoryManager.MemoryComponentInformation[key][stid] as LinkSensorMemoryEntry;
                    existingComponent.Update(component is SensorTrignoLinkBT, (byte)component.Type, component.Properties.MemoryLock, component.LinkMode);
                    existingComponent.Name = component.FriendlyName;
                    existingComponent.ChannelNames = component.Chans.Select(channel => channel.Name).ToList();
                    existingComponent.IsSelected = component.IsSelected;
                }
            }
        }
        /// <summary>
        /// Saves the memory manager's component information to local storage, keyed by the first
        /// link's hash code as on load.
        /// </summary>
        public void UpdateSystemStateLocalStorage()
        {
            LinkSensorInfo[] deviceState = mDeviceMemoryManager.RetrieveComponentInformation(mLinkComms[0].GetHashCode());
            mLocalStorageManager.SaveSystemStateToStorage(deviceState);
        }

        /// <summary>
        /// Puts the link into DFU mode, closes its port, flashes all Link devices in DFU mode and
        /// clears the registry. It then checks the device is back on the saved port, records the
        /// new version, and rewrites the board configuration.
        /// </summary>
        public async Task<bool> LinkFirmwareUpdate(int linkIndex, FirmwareVersions.LinkFirmwareVersions.LinkFirmwareVersion targetFirmwareVersion)
        {
            ApiTrace.Message("Link firmware update triggered");
            await Task.Delay(TimeSpan.FromMilliseconds(1000));
            var comPort = string.Empty;
            try
            {
                // A false result and any exception from entering DFU mode both become the same
                // BaseDetectionFailedException.
                if (!EnterDFUMode(linkIndex, ref comPort))
                {
                    throw new Exception();
                }
                ApiTrace.Message("Successfully entered DFU mode");
            }
            catch
            {
                throw new BaseDetectionFailedException("Link Firmware Update Failed: Failed to connect in Device Firmware Update mode.");
            }
            _ = mLinkComms[linkIndex].Close();
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            _ = TrignoLiteSerialComm.FirmwareUpdateAllDfuDevices(targetFirmwareVersion, TRIGNO_TYPE.LINK, out var port);
            // All components are dropped, so a scan is needed after the update.
            ComponentRegistry.Clear();
            if (TrignoLiteSerialComm.Ping(comPort) && TrignoLiteSerialComm.GetDevice(comPort, TRIGNO_TYPE.LINK))
            {
                string tempVer = GetFirmwareVersion(linkIndex, keepOpen: true);
                string key = "Current Firmware Version";
                // Every Info entry holds this key, so the first entry is the one updated, whatever
                // linkIndex is.
                foreach (var d in Info)
                {
                    if (d.ContainsKey(key))
                    {
                        d[key] = tempVer;
                        break;
                    }
                }
                UpdateDataSourceErrors(linkIndex, tempVer);
                // Reads the seven configuration bytes and sends them straight back as the
                // configure command's payload. Either step failing throws
                // FirmwareUpdateFailedException.
                byte[] buf = new byte[7];
                if (mLinkComms[linkIndex].SendCommandWithReply(PACKET_TYPE.GET_AVANTI_BOARD_CONFIGURATION, 0, buf, out port, false, false) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    throw new FirmwareUpdateFailedException("Link Firmware Update Failed: Failed to get base configuration.");
                }
                if (mLinkComms[linkIndex].SendCommandWithReply(PACKET_TYPE.CONFIGURE_AVANTI_BOARD, 7, buf, out port, false, false) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
                {
                    throw new FirmwareUpdateFailedException("Link Firmware Update Failed: Failed to set base configuration.");
                }
                ApiTrace.Message("Link sensor USB enumeration successful. Firmware update complete.");
                return true;
            }
            else
            {
                throw new BaseDetectionFailedException("Link Firmware Update Failed: Link sensor USB enumeration failed.");
            }
        }

        /// <summary>
        /// buf[0] is the frame length including the trailing checksum byte. The preceding bytes are
        /// summed, the carries are folded into one byte three times, and the result is inverted.
        /// For example, {3, 0x10, x} sums to 0x13, which must equal x ^ 0xFF, so x is 0xEC.
        /// </summary>
        private bool VerifyAvantiBLEChecksum(byte[] buf)
        {
            uint checksum = 0;

            // An empty buffer, a zero length byte, or a length byte larger than the buffer fails
            // before any indexing.
            if (buf.Length == 0 || buf[0] == 0 || buf.Length < buf[0])
            {
                return false;
            }
            for (int i = 0; i < buf[0] - 1; i++)
            {
                checksum += buf[i];
            }
            checksum = (checksum >> 8) + (checksum & 0xff);
            checksum = (checksum >> 8) + (checksum & 0xff);
            checksum = (checksum >> 8) + (checksum & 0xff);
            checksum ^= 0xFF;
            return checksum == buf[buf[0] - 1];
        }

        /// <summary>
        /// Tries to close every link and logs each one that fails, without stopping at the first
        /// failure.
        /// </summary>
        public void ClearCommPorts()
        {
            for (int i = 0; i < mLinkComms.Length; i++)
            {
                if (!mLinkComms[i].Close())
                {
                    ApiTrace.Message($"Unable to close Link {i} communication.");
                }
            }
        }

        #endregion
    }
}
