/*
 * Records which connection types a device uses and, for Bluetooth, its adapter.
 * DeviceSourcePortable builds it after its license check and then sets License and Key through
 * initializers.
 */
using System.Collections.Generic;

namespace SolmeLix.EvrelixDevices
{
    public class EvrelixDevice : IEvrelixDevice
    {
        public string PipelineIdentifier { get; }
        public object SourceTemplate { get; }
        public List<SourceType> CurrentSourceTypes { get; }
        public string License { get; set; }
        public string Key { get; set; }

        public EvrelixDevice(SourceType[] types, string uniquePipelineIdentifier)
        {
            PipelineIdentifier = uniquePipelineIdentifier;
            CurrentSourceTypes = [];

            foreach (SourceType t in types)
            {
                CurrentSourceTypes.Add(t);

                // SourceTemplate stays null unless TRIGNO_BT is among the types; then it holds the
                // current Plugin.BLE adapter.
                if (t == SourceType.TRIGNO_BT)
                {
                    SourceTemplate = Plugin.BLE.CrossBluetoothLE.Current.Adapter;
                }
            }
        }
    }
}
