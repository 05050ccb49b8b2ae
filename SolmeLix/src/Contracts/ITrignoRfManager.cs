using SolmeLix.Channels;
using SolmeLix.Components;
using SolmeLix.Components.TrignoRf;
using static SolmeLix.DataSources.FirmwareVersions.CentroFirmwareVersions;
using static SolmeLix.DataSources.FirmwareVersions.LiteFirmwareVersions;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.TrignoCentro;
using static SolmeLix.Utils.TrignoConfiguration;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// RF base station manager. Its properties tune allocation timing (SlotAllocationTime, the scan
    /// times) and persistence (flash writes, base memory). Per the summaries,
    /// PerformDynamicSlotAllocation defaults to true and DeviceMemoryEnable defaults to true. The
    /// two scan times are in seconds, while SlotAllocationTime is in milliseconds. With the
    /// auto-increment described below, pairing seven sensors into sixteen slots 0-15 fills slots
    /// 0-6 in order, whatever numbers were in the pair list. Only PairingNumberOverwrite lets a
    /// caller target a specific slot.
    /// </summary>
    public interface ITrignoRfManager : IManager
    {
        /// <summary>
        /// Set/Get the slot allocation time delay
        /// </summary>
        /// <remarks>Slot Allocation Mode: Turns on the RF for allocation. Turn on the sensor. Search for it. 
        /// SlotAllocationTime determines how long the scan runs. Once this call returns, the RF is turned off.
        /// If you set it to legacy mode our backup mode, that is when Slot Allocation Time is used. If you set it to Dynamic, the SDK uses the 
        /// handshaking it has with the sensor to determine when it's been found.
        /// Delay for Trigno Rf sensor to connect and get allocated. For average systems, 400ms should be appropriate. 
        /// For systems with many sensors, this delay might needs to be increased. 
        /// Throws ArgumentOutOfRangeException exception if SlotAllocationTime is set to an invalid value.
        /// </remarks>
        /// <value>sampling rate in ms</value>
        int SlotAllocationTime { get; set; }


        /// <summary>
        /// Specifies whether to write to flash memory on Config. The SDK's AddComponent function sends the settings to the Trigno Rf sensor.
        /// By default, it does not write this configuration to flash memory, which is the only persistent memory between Trigno Sensor 
        /// resets. If you want the current configuration to be persistent across reset, set this property to true. This flag does not apply 
        /// to Bluetooth sensors. Note that the sensor can only write to flash memory about every half second. If it's asked to writh to flash 
        /// memory before is can write to flash memory, it returns a failing error string and the setting may or may not get saved.
        /// </summary>
        bool WriteFlashMemoryOnConfig { get; set; }


        /// <summary>
        /// Set/Get PairingNumberOverwrite.
        /// Normally - false. When this is true it gives you manual control over the pairingNumber passed in the currency 
        /// TrignoRfManager.AddTrignoComponent system call overriding the auto increment feature. Set this to true only if you want to 
        /// customize the internal pairingNumber the AddTrignoComponent call passes into the DataSources layer. This has been requested at request because users
        /// want the next sensor allocated to be in a specific slot.
        /// For example:
        /// Trigno Rf manager AddTrignoComponent is currently hard coded to increment the internal sensor count (pairingNum) by one each time this loop runs.
        /// This means the sensors will get allocated in the first X available slots. Say we have 16 slots of sensors [0-15].
        /// Assuming you pair all of them in ascending order 0..15, they will get allocated in slots 0-15.
        /// This is true even if your pair list is ordered 1,4,5,7,10,15,16, they get allocated in order [0-6]. Most casual uses which
        /// need to know "which sensor freq belong to which sensors" don't care about this detail, but in "power-user" cases this could become 
        /// an issue and requires explicit control over the pairing number passed to the DataSources layer. Setting this to true and introducing 
        /// a new parameter to allow overriding the internal pairing number counter in the AddTrignoComponent system call will enable this feature. 
        /// </summary>
        bool PairingNumberOverwrite { get; set; }


        /// <summary>
        /// Set/Get TrignoRfDataSource.PerformDymamicSlotAllocation. 
        /// We added an interface in the Trigno Rf system call to then allow turning off the normally default dynamic slot allocation. 
        /// The web page explained we could do this by changing this public call to TrignoRfDataSource.PerformDynamicSlotAllocation : 
        ///
        /// Normally - true
        /// To do allocation, the SDK opens an RF channel and scans for sensors looking for unallocated ones. To control the length of 
        /// this "scan for unallocated sensors" call to the sensor, the SDK implements a dynamic allocation, which scans while it's 
        /// negotiating new allocations allows it to stop scanning sooner than the 500ms for that negotiation process. You can turn it off it your 
        /// application requires that calls are the same duration and you're not worried about unallocated sensors attempting to connect in that 
        /// window because the sensor just stopped listening before it saw the scan.
        /// </summary>
        bool PerformDynamicSlotAllocation { get; set; }


        /// <summary>
        /// Enabling/Disabling device memory usage.
        ///
        /// NOTES:
        /// (1) If it is not set by the user, it is always true.
        /// (2) If it is set to false, "Evrelix" should not communicate with base memory.
        /// (3) If it is set to true, "Evrelix" should try to communicate with base memory.
        /// </summary>
        bool DeviceMemoryEnable { get; set; }


        /// <summary>
        /// The information scan time that is used for getting the information of sensors after
        /// the base station is initialized.
        /// Default value: 0.5 second.
        /// </summary>
        double InformationScanTime { get; set; }


        /// <summary>
        /// The scan time that will be used after sensors are paired.
        /// Default value: 1.3 seconds
        /// </summary>
        double PostPairScanTime { get; set; }

        /// <summary>
        /// RF sensors currently known to the manager.
        /// </summary>
        List<SensorTrignoRf> Components { get; }

        /// <summary>
        /// Bandwidth (Hz) options for allocation (i.e. what we can we pass to AddTrignoComponent()):
        /// </summary>
        List<int> AllocationBandwidthOptions { get; }

        /// <summary>
        /// this is a wrapper for sensing activity
        /// </summary>
        int[] UnallocatedSensorSIDs { get; }

        /// <summary>
        /// This function puts the wireless receiver into allocation mode for a certain period of time, 
        /// which should be big enough for the sensor to detect the new connection and adjust its 
        /// configuration to that of the desired bandwidth. Review Table 1 on page 5 to see the correct 
        /// Magic Wand codes to use for the different bandwidths. PairingNumber starts at 0 to total 
        /// number of sensors in your system (i.e. maximum of 16 sensors total and 16 pairing numbers). 
        /// Set the time to allow the sensor to associate (set to 0 for default, 3 seconds). 
        /// A simple look at the current SlotAssignment can be done with: 
        /// int[] slotAssignment = new int[Device.GetNumberOfSlots()]; Device.GetSlotAssignment(slotAssignment);
        /// </summary>
        /// <param name="cancellationToken"
        /// <param name="pairNumber"></param>
        /// <param name="RequestToScanManually"></param>
        /// <param name="sensorType"></param>
        /// <returns></returns>
        Task<bool> AddTrignoComponent(CancellationToken cancellationToken, int pairNumber = -1, bool RequestToScanManually = false, int sensorType = -1);

        /// <summary>
        /// Remove sensor from the allocation table
        /// </summary>
        bool RemoveTrignoComponent(SensorTrignoRf sensor);

        /// <summary>
        /// This function returns the maximum number of slot allocations allowable with the current firmware.
        /// 14,15,or 16 - varies slightly by firmware
        /// </summary>
        /// <returns></returns>
        int SupportedNumberOfSlots();

        /// <summary>
        /// This function returns true if in double time mode otherwise false
        /// </summary>
        /// <returns>boolean</returns>
        bool DoubleTimeActive();

        /// <summary>
        /// Returns slot assingment table.
        ///  if pairing a sensor, should be called after SelectComponentAsync - if device null then Evrelix.Adapter.DataSource.GetSlotAssignment
        /// </summary>
        /// <returns>slot assignment current state</returns>
        int[] GetAssignmentPacket();

        /// <summary>
        /// Returns a bool so a cancelled AddTrignoComponent can be followed by cleanup whose result
        /// the caller checks.
        /// </summary>
        bool CancelledPairingCleanup();

        /// <summary>
        /// Turns off all sensors
        /// </summary>
        /// <param name="baseIndex">base index</param>
        /// <returns>boolean</returns>
        bool TurnOffAllSensors(int baseIndex = 0);

        /// <summary>
        /// Starts identification for one sensor ID. StopSensorIdentification takes no ID, so it
        /// ends identification without naming a sensor.
        /// </summary>
        bool SensorIdentification(int sid);

        void StopSensorIdentification();

        /// <summary>
        /// This is used to determine if channels 0 and 1 or channels 
        /// 2 and 3 are EMG channels, ACC channels, etc.
        /// </summary>
        /// <param name="baseIndex">base index</param>
        /// <param name="channelConfiguraitons">contains the current channel configuration</param>
        /// <returns>boolean</returns>
        bool GetDacChannelConfigurationControl(int baseIndex, out DAC_CHANNEL_CONFIGURATION_CONTROL[] channelConfiguraitons);

        /// <summary>
        /// Sets the Custom Config for the DACs
        /// </summary>
        /// <returns></returns>
        bool SetDacChannelConfigurationControl();

        /// <summary>
        /// Get uses an out parameter and returns success. Read the frequency only when the call
        /// returns true.
        /// </summary>
        bool GetVideoSyncOutputControl(int baseIndex, out VIDEO_SYNC_FREQUENCY currentFrequency);

        bool SetVideoSyncOutputControl(int baseIndex, VIDEO_SYNC_FREQUENCY currentFrequency);

        /// <summary>
        /// Same pattern as the other getters: the out value is meaningful only when the call
        /// returns true.
        /// </summary>
        bool GetFrequencySet(int baseIndex, out FREQUENCY_SETS freqSets);

        /// <summary>
        /// Erases system memory.
        /// </summary>
        /// <param name="baseIndex">The base memory</param>
        /// <returns>Success or failure.</returns>
        bool EraseMemory(int baseIndex = 0);

        /// <summary>
        /// Settings are sent as a single object per base index; there is no per-input setter.
        /// </summary>
        bool SetWiredAnalogInputConfiguration(int baseIndex, WiredAnalogInputSettings settings);

        bool GetWiredAnalogInputConfigurations(int baseIndex, out WiredAnalogInputSettings settings);

        /// <summary>
        /// How many devices we found during the CentroFirmwareUpdate process
        /// </summary>
        event EventHandler<int> CentroFirmwareUpdateDeviceCount;

        /// <summary>
        /// Raised after each device is updated during the CentroFirmwareUpdate process
        /// </summary>
        event EventHandler CentroFirmwareUpdateDeviceUpdated;

        /// <summary>
        /// Returns an int rather than a bool. The two events above report the number of devices
        /// found and each device as it is updated.
        /// </summary>
        Task<int> CentroFirmwareUpdate(int baseIndex, CentroFirmwareVersionSet firmwareVersionSet, CancellationToken cancellationToken);

        /// <summary>
        /// Performs an update of the Trigno RF base station or Trigno RF universal sensor firmware.  The desire of this
        /// function is to allow updating of the TrignoLiteFirmwareVersion (which is the Trigno version) version when it deviates from the
        /// version that is bundled with this SDK.  Be sure to set the version to the desired value before calling
        /// BaseTrignoFirmwareUpdate().
        /// </summary>
        /// <param name="baseIndex">For the current systems this will be 0.  Leave room for the possibility of expanding in the future.</param>
        /// <param name="firmwareVersion">firmware version</param>
        /// <param name="isExpectedToBeInDfuMode">Default to true since most systems will be using lite sensors.
        /// Manual start for Lite sensors is being phased out.  If you have a Lite sensor in DFU mode for an extended
        /// period of time, the battery will drain.  In most cases, setting this to true will be ok.  This will
        /// cause the SDK to begin looking for Lite sensors that are in DFU mode.
        /// Set this to false if you don't want to potentially run the risk of trying to update Lite sensors which are in DFU mode.</param>
        /// <returns>A bool indicating if the call completed successfully.</returns>
        Task<bool> LiteFirmwareUpdate(int baseIndex, LiteFirmwareVersion firmwareVersion, bool isExpectedToBeInDfuMode);

        /// <summary>
        /// The setter and getter take a base index like the other base calls; the getter's out
        /// value is valid only on true.
        /// </summary>
        bool SetEventMarkerConfiguration(int baseIndex, EventMarkerSettings settings);

        bool GetEventMarkerConfigurations(int baseIndex, out EventMarkerSettings settings);

        /// <summary>
        /// Takes no base index and returns an int.
        /// </summary>
        int SmartSensorSelect();
    }
}
