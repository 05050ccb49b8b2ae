using SolmeLix.Components.TrignoLink;
using static SolmeLix.DataSources.FirmwareVersions.LinkFirmwareVersions;
using static SolmeLix.Utils.TrignoConfiguration;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// Most calls take a linkIndex. Since LinkCount is expected to be 0 or 1, the only usable index
    /// is 0, and only when one link is present.
    /// </summary>
    public interface ITrignoLinkManager : IManager
    {
        List<SensorTrignoLink> Components { get; }

        /// <summary>
        /// Blacklisted BLE sensors are identified by ulong IDs.
        /// </summary>
        List<ulong> BLE_BlacklistedSensors { get; }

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
        ///should be 0 or 1
        /// </summary>
        /// <returns></returns>
        int LinkCount();

        /// <summary>
        /// Get and Set for each radio exchange whole arrays. A set replaces the device list for
        /// that link and reports success as a bool.
        /// </summary>
        SensorTrignoLinkANT.ANT_DEVICE_TYPE[] GetANTDevices(int linkIndex);

        SensorTrignoLinkBT.BT_DEVICE_TYPE[] GetBTDevices(int linkIndex);

        bool SetANTDevices(int linkIndex, SensorTrignoLinkANT.ANT_DEVICE_TYPE[] devices);

        bool SetBTDevices(int linkIndex, SensorTrignoLinkBT.BT_DEVICE_TYPE[] devices);

        LINK_TRANSMISSION_MODE GetLinkMode(int linkIndex);

        bool SetLinkMode(int linkIndex, LINK_TRANSMISSION_MODE mode);

        /// <summary>
        /// Zeros all sensors in response to the ZeroSensors button on the link in BLE mode.
        /// </summary>
        /// <returns>Returns true for success.</returns>
        bool ZeroSensors();

        int SupportedNumberOfSlots(int linkIndex);

        /// <summary>
        /// The BLE channel map is exchanged as a bool array, one entry per channel.
        /// </summary>
        bool SetBLEchannelMap(int linkIndex, bool[] channels);

        bool[] GetBLEchannelMap(int linkIndex);

        /// <summary>
        /// Returns false when the sensor could not be removed, rather than throwing.
        /// </summary>
        bool RemoveLinkComponent(SensorTrignoLink sensor);

        /// <summary>
        /// Asynchronous firmware update of one link; it returns a bool, not an update count.
        /// </summary>
        Task<bool> LinkFirmwareUpdate(int linkIndex, LinkFirmwareVersion firmwareVersion);
    }
}
