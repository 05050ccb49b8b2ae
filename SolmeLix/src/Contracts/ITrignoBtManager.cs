using SolmeLix.Components;
using SolmeLix.Components.TrignoBT;
using SolmeLix.Utils.TrignoBt;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// Bluetooth manager. Beyond IManager, it adds identify and idle, battery query, disconnect,
    /// and scan filtering.
    /// </summary>
    public interface ITrignoBtManager : IManager
    {
        //Setup object which contains all data needed to configure a Bluetooth sensor.
        TrignoBTConfig Configuration { get; set; }

        /// <summary>
        /// Turns on the LEDs and buzzer on the sensor so that the user can
        /// physically see which sensor is being identified.
        /// Disclaimer: This feature is available on SDK 1.2 firmware version for Quatro sensors and only 
        /// for BLE. Please consider as a beta feature.
        /// </summary>
        Task<bool> IdentifyComponentAsync(Components.Component component);

        /// <summary>
        /// This command will turn off all the LEDs on the sensor and will make the device idle again.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        Task<bool> IdleComponentAsync(Components.Component component);

        /// <summary>
        /// Some of the sensor manufacturers do not provide the calibration data through services and characteristics provided 
        /// through standard conventions like IPSS and BAS. This method is to facilitate those sensors in recieving their battery level
        /// data. Attempting this call on a TrignoBTSensor instance will return error.
        /// </summary>
        /// <param name="component"></param>
        /// <returns>System.Byte(Battery Level)</returns>
        Task<float?> QueryBatteryComponentAsync(Components.Component component);

        /// <summary>
        /// The same components as in IManager, typed as Bluetooth sensors.
        /// </summary>
        List<SensorTrignoBt> Components { get; }

        /// <summary>
        /// Disconnect is separate from DeselectComponentAsync in IManager.
        /// </summary>
        Task<bool> DisconnectComponentAsync(Components.Component component);

        int ScanTimeout { get; set; }

        /// <summary>
        /// Add, Remove and Clear act on the same collection of string ID filters.
        /// </summary>
        void AddDeviceIDFilter(string filter);

        void RemoveDeviceIDFilter(string filter);

        void ClearDeviceIDFilter();

        /// <summary>
        /// Allow and Disallow are keyed by device name, not by the ID filters above.
        /// </summary>
        void AllowPeripheralDevice(string name);

        void DisallowPeripheralDevice(string name);
    }
}
