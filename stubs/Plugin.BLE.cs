// Stand-in for the Plugin.BLE package (the machine's Bluetooth LE stack, a device host), which no
// registry serves. Holds only what the project calls: CrossBluetoothLE.Current.Adapter gives the
// adapter of this machine, which has no Bluetooth device: its scan ends at once with no device
// discovered, and connecting throws DeviceConnectionException. IDevice, IService and
// ICharacteristic are the contracts of a device the real stack would hand out (none here).
// Abstractions.Trace.Message writes the message out to System.Diagnostics.Trace.
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    /// <summary>
    /// Entry point to the Bluetooth LE stack.
    /// </summary>
    public static class CrossBluetoothLE
    {
        public static BluetoothLE Current { get; } = new BluetoothLE();
    }

    /// <summary>
    /// The Bluetooth LE stack of this machine.
    /// </summary>
    public class BluetoothLE
    {
        public IAdapter Adapter { get; } = new Adapter();
    }

    /// <summary>
    /// The adapter of this machine; no Bluetooth device is reachable through it.
    /// </summary>
    public class Adapter : IAdapter
    {
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        public int ScanTimeout { get; set; }

        /// <summary>
        /// No radio answers here, so the scan ends at once and DeviceDiscovered is never raised.
        /// </summary>
        public Task StartScanningForDevicesAsync()
        {
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device)
        {
            throw new DeviceConnectionException(device.Id, device.Name, "No Bluetooth device is reachable on this machine.");
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public static class Trace
    {
        /// <summary>
        /// Writes the message, formatted with args when any are given.
        /// </summary>
        public static void Message(string format, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>
    /// A Bluetooth LE adapter: scans for devices and connects to them.
    /// </summary>
    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;

        /// <summary>
        /// Scan length in milliseconds.
        /// </summary>
        int ScanTimeout { get; set; }

        /// <summary>
        /// Completes when the scan has ended.
        /// </summary>
        Task StartScanningForDevicesAsync();

        Task ConnectToDeviceAsync(IDevice device);

        Task DisconnectDeviceAsync(IDevice device);
    }

    /// <summary>
    /// A discovered Bluetooth LE device.
    /// </summary>
    public interface IDevice
    {
        Guid Id { get; }

        string Name { get; }

        Task<IReadOnlyList<IService>> GetServicesAsync();
    }

    /// <summary>
    /// A GATT service of a connected device.
    /// </summary>
    public interface IService
    {
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    /// <summary>
    /// A GATT characteristic; ValueUpdated is raised for each notification once updates are started.
    /// </summary>
    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        bool CanWrite { get; }

        bool CanUpdate { get; }

        byte[] Value { get; }

        Task<bool> WriteAsync(byte[] data);

        Task StartUpdatesAsync();

        Task StopUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public ICharacteristic Characteristic { get; set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    /// <summary>
    /// Thrown when a device cannot be connected.
    /// </summary>
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
        }
    }
}
