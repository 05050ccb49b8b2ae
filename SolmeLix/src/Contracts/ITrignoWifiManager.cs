using SolmeLix.Components;
using SolmeLix.Components.TrignoBT;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmeLix.Contracts
{
    public interface ITrignoWifiManager : IManager
    {
        /// <summary>
        /// Identifies the indicated component.
        /// </summary>
        Task<bool> IdentifyComponentAsync(Component component);

        /// <summary>
        /// Puts the indicated component into idle/standby mode.
        /// </summary>
        Task<bool> IdleComponentAsync(Component component);

        /// <summary>
        /// returns the Battery Lvl
        /// </summary>
        Task<float?> QueryBatteryComponentAsync(Component component);

        /// <summary>
        /// Lists the sensors found; element type is SensorTrignoWifi, while the methods here take
        /// the base Component type.
        /// </summary>
        List<SensorTrignoWifi> Components { get; }
        Task<bool> DisconnectComponentAsync(Component component);
        /// <summary>
        /// Timeout applied to discovery scans.
        /// </summary>
        int ScanTimeout { get; set; }

        /// <summary>
        /// Adds a device ID filter for discovery.
        /// </summary>
        void AddDeviceIDFilter(string filter);

        /// <summary>
        /// Removes a filter previously added with AddDeviceIDFilter.
        /// </summary>
        void RemoveDeviceIDFilter(string filter);

        /// <summary>
        /// Removes every device ID filter at once.
        /// </summary>
        void ClearDeviceIDFilter();

        /// <summary>
        /// Allows a peripheral device with the given name.
        /// </summary>
        void AllowPeripheralDevice(string name);

        /// <summary>
        /// Counterpart of AllowPeripheralDevice for blocking a peripheral by name.
        /// </summary>
        void DisallowPeripheralDevice(string name);
    }
}
