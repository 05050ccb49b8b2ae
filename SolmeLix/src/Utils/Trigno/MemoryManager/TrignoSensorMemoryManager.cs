/*
 * Converts between the TrignoSensorInfo arrays kept in ComponentInformation and the SID-keyed
 * TrignoSensorMemoryEntry objects in MemoryComponentInformation. AssertComponentInformation pushes
 * SDK data into memory entries through UpdateMemoryComponentInformation, and
 * RetrieveComponentInformation rebuilds the array from those entries through
 * UpdateComponentInformation. LoadComparisonDictionary snapshots the entries so that
 * MemoryHasChanged can decide whether UpdateDeviceMemory must rewrite flash. NewSensor adds or
 * refreshes one sensor's entry and sets MarkedForUpdate, and ResetQuarantineFlags clears every
 * flag before writing.
 */
using SolmeLix.Channels;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Utils.MemorySerializer;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    // Memory manger for Trigno RF
    internal class TrignoSensorMemoryManager : MemoryManager<TrignoSensorInfo>
    {
        public TrignoSensorMemoryManager(IDeviceMemorySerializer memorySerializer, bool memoryEnabled) : base(memorySerializer, memoryEnabled) {}

        // Updates the memory info from device memory for each sensor
        internal override bool UpdateMemoryComponentInformation(int deviceHashCode)
        {
            // Returns false for a device that InitialRead never registered, for example when
            // memory is disabled. The array stored by AssertComponentInformation is then kept but
            // not mirrored into memory entries.
            if (!MemoryComponentInformation.ContainsKey(deviceHashCode))
            {
                return false;
            }
            // AssertComponentInformation stores this array just before calling, so the lookup
            // succeeds on that path. Entries whose SIDs are absent from the array stay in place,
            // because nothing is removed here.
            var componentInformation = ComponentInformation[deviceHashCode];

            for (var i = 0; i < componentInformation.Length; i++)
            {
                var memEntry = new TrignoSensorMemoryEntry(componentInformation[i].SID, 
                    componentInformation[i].Name,
                    componentInformation[i].ChannelNames, 
                    componentInformation[i].IsSelected, 
                    componentInformation[i].SegmentNumber, 
                    componentInformation[i].IndexNumber,
                    componentInformation[i].StickerNumber,
                    componentInformation[i].SlotNumber, 
                    componentInformation[i].PairNumber,
                    componentInformation[i].Mode,
                    componentInformation[i].Dio_0,
                    componentInformation[i].Dio_1, 
                    componentInformation[i].Dio_6,
                    componentInformation[i].qFlag
                    );

                // A single quarantined sensor is enough to raise mUnsafeExitDetected. The |= only
                // ever sets the flag and never clears it.
                mUnsafeExitDetected |= componentInformation[i].qFlag;

                // Entries are keyed by SID, so if the array holds the same SID twice, the later
                // element wins.
                if (MemoryComponentInformation[deviceHashCode].ContainsKey(componentInformation[i].SID))
                {
                    MemoryComponentInformation[deviceHashCode][componentInformation[i].SID] = memEntry;
                }
                else
                {
                    MemoryComponentInformation[deviceHashCode].Add(componentInformation[i].SID, memEntry);
                }
            }
            return true;
        }

        // Converts the memory storage to useable info for the SDK
        internal override bool UpdateComponentInformation(int deviceHashCode)
        {
            // Creating an empty entry set lets retrieval work for an unregistered device. In that
            // case the rebuilt array is simply empty.
            if (!MemoryComponentInformation.ContainsKey(deviceHashCode))
            {
                MemoryComponentInformation.Add(deviceHashCode, new Dictionary<int, MemoryEntry>());
            }

            if (!ComponentInformation.ContainsKey(deviceHashCode))
            {
                // The array is sized from the current entry count and replaced on every call, so
                // sensors dropped from memory disappear from it.
                ComponentInformation.Add(deviceHashCode, new TrignoSensorInfo[MemoryComponentInformation[deviceHashCode].Count]);
            }
            else
            {
                ComponentInformation[deviceHashCode] = new TrignoSensorInfo[MemoryComponentInformation[deviceHashCode].Count];
            }

            var index = 0;
            // The array order follows dictionary enumeration, not segment and index. The cast in
            // the foreach assumes every entry is a TrignoSensorMemoryEntry.
            foreach (TrignoSensorMemoryEntry memEntry in MemoryComponentInformation[deviceHashCode].Values)
            {
                ComponentInformation[deviceHashCode][index] = new TrignoSensorInfo(
                    memEntry.SID,
                    memEntry.Name,
                    memEntry.ChannelNames,
                    memEntry.IsSelected,
                    memEntry.StickerNumber,
                    memEntry.SlotNumber,
                    memEntry.PairNumber,
                    memEntry.Mode,
                    memEntry.DIO_0,
                    memEntry.DIO_1,
                    memEntry.DIO_6,
                    memEntry.QuarantineFlag,
                    memEntry.SegmentNumber,
                    memEntry.IndexNumber
                    );
                index++;
            }

            return true;
        }

        // Clears the quarantine flags.
        internal void ResetQuarantineFlags(BaseComms device)
        {
            // Indexing the dictionary directly requires the device to have been registered by
            // InitialRead.
            foreach (var sensor in MemoryComponentInformation[device.GetHashCode()].Values)
            {
                ((TrignoSensorMemoryEntry)sensor).QuarantineFlag = false;
            }
            // No quarantine list is passed, so CheckQuarantineFlags cannot set the flags again
            // before the write. Flash is rewritten only if MemoryHasChanged reports a difference.
            UpdateDeviceMemory(device);
        }

        // Loads the comparison dictionary (called only by the trigno rf memory manager)
        internal override void LoadComparisonDictionary()
        {
            // The snapshot is cleared first. If no device has entries, it stays empty instead of
            // being replaced.
            MemoryComponentInformation_forComparisonOnly.Clear();
            var tempDictionary = new Dictionary<int, Dictionary<int, MemoryEntry>>();
            foreach (var hashcode in MemoryComponentInformation.Keys)
            {
                var tempDictionary2 = new Dictionary<int, MemoryEntry>();
                foreach (var key in MemoryComponentInformation[hashcode].Keys)
                {
                    var entry = MemoryComponentInformation[hashcode][key] as TrignoSensorMemoryEntry;
                    // Each snapshot entry is a new object, so later edits to the live entries'
                    // fields do not leak into it. The ChannelNames list, however, is the same
                    // reference.
                    var newEntry = new TrignoSensorMemoryEntry(entry.SID,
                    entry.Name,
                    entry.ChannelNames,
                    entry.IsSelected, 
                    entry.SegmentNumber, 
                    entry.IndexNumber, 
                    entry.StickerNumber, 
                    entry.SlotNumber,
                    entry.PairNumber, 
                    entry.Mode, 
                    entry.DIO_0, 
                    entry.DIO_1, 
                    entry.DIO_6,
                    entry.QuarantineFlag
                    );
                    tempDictionary2.Add(key, newEntry);
                }
                // Devices with no entries are left out. MemoryHasChanged looks a device up in the
                // snapshot only while iterating its entries, so that lookup is never reached for
                // them.
                if (tempDictionary2.Count > 0)
                {
                    tempDictionary.Add(hashcode, tempDictionary2);
                }
            }
            if (tempDictionary.Count > 0)
            {
                MemoryComponentInformation_forComparisonOnly = tempDictionary;
            }
        }

        // Should be called when a new sensor is added to be written. It constructs a TrignoSensorMemoryEntry and appends that to MemoryComponentInformation
        internal void NewSensor(SensorTrignoRf sensor, BaseComms device)
        {
            if (!_memoryEnabled)
            {
                return;
            }

            var sid = sensor.Properties.Sid;
            // The sensor is marked selected before the entry is built, so the stored entry always
            // records it as selected.
            sensor.IsSelected = true;
            int seg, ind;

            // A known SID keeps its existing slot, so rewrites do not shuffle sensors around.
            if (MemoryComponentInformation[device.GetHashCode()].ContainsKey(sid))
            {
                seg = MemoryComponentInformation[device.GetHashCode()][sid].SegmentNumber;
                ind = MemoryComponentInformation[device.GetHashCode()][sid].IndexNumber;
            }
            else
            {
                // A new sensor takes the next free slot after the remembered count. For example,
                // with 5 remembered, 5/4+2 = segment 3 and 5%4 = index 1. AddSensorMemoryEntry
                // then raises the count to 6, and GetSegmentCount (6/4+2, plus one for the
                // remainder) gives 4, so segment 3 is written.
                seg = (RememberedSensorCount/4) + 2;
                ind = RememberedSensorCount % 4;
            }

            var memEntry = new TrignoSensorMemoryEntry(sid, sensor.FriendlyName, sensor.Chans.Select(channel => channel.Name).ToList(), sensor.IsSelected,
                    seg, ind, sensor.PairNumber, sensor.Slots[0], sensor.PairNumber, sensor.Configuration.AvailableSampleModes[sensor.DefaultMode],
                    sensor.Configuration.DigitalOutput0, sensor.Configuration.DigitalOutput1, sensor.Configuration.DigitalOutput2);
            // AddSensorMemoryEntry returns true for both a replaced and a newly added SID, and
            // false only for SID 0xFFFFFF. Any real sensor therefore sets MarkedForUpdate.
            if (AddSensorMemoryEntry(memEntry, device))
            {
                MarkedForUpdate = true;
            }
        }
    }
}
