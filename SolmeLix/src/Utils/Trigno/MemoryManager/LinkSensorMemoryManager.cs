/*
 * Keeps remembered Link sensors and Link mode settings in two per-device stores keyed by the
 * device's hash code. MemoryComponentInformation maps each SID to a LinkSensorMemoryEntry, and
 * ComponentInformation holds the same sensors as a LinkSensorInfo array.
 * UpdateMemoryComponentInformation copies the array into the dictionary, and
 * UpdateComponentInformation rebuilds the array from it. LoadComparisonDictionary builds a
 * snapshot from the serializer's raw bytes. GetLinkMode and UpdateLinkMode decode and encode the
 * transmission mode and the enabled ANT and BLE types as bit flags in DeviceInfoSegmentData, and
 * NewSensor picks a memory slot for a sensor.
 */
using SolmeLix.Utils.MemorySerializer;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Components.TrignoLink;
using static SolmeLix.Utils.TrignoConfiguration;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    internal class LinkSensorMemoryManager : MemoryManager<LinkSensorInfo>
    {
        public LinkSensorMemoryManager(bool memoryEnabled) : base(new LinkFlashMemorySerializer(), memoryEnabled) { }
        /// <summary>
        /// Returns false when the device has no memory dictionary yet; otherwise
        /// ComponentInformation must also hold the device, or the indexer throws. Each sensor in
        /// the array creates or overwrites the entry under its SID, and entries whose SID is absent
        /// from the array stay in place.
        /// </summary>
        internal override bool UpdateMemoryComponentInformation(int deviceHashCode)
        {
            if (!MemoryComponentInformation.ContainsKey(deviceHashCode))
                return false;
            foreach (LinkSensorInfo componentInfo in ComponentInformation[deviceHashCode])
            {
                LinkSensorMemoryEntry newEntry = new LinkSensorMemoryEntry(componentInfo.SID, componentInfo.Name, componentInfo.ChannelNames, componentInfo.IsSelected, componentInfo.SegmentNumber, componentInfo.IndexNumber, componentInfo.IsBLE, componentInfo.DeviceType, componentInfo.IsLocked, componentInfo.Mode); ;


                if (MemoryComponentInformation[deviceHashCode].ContainsKey(componentInfo.SID))
                    MemoryComponentInformation[deviceHashCode][componentInfo.SID] = newEntry;
                else
                    MemoryComponentInformation[deviceHashCode].Add(componentInfo.SID, newEntry);
            }
            return true;

        }

        /// <summary>
        /// Always returns true. An unknown device first gets an empty memory dictionary, and the
        /// device's array is then replaced by a new one sized to the entry count, so an empty
        /// dictionary yields an empty array. Every stored value is cast to LinkSensorMemoryEntry,
        /// so an entry of another MemoryEntry type would throw.
        /// </summary>
        internal override bool UpdateComponentInformation(int deviceHashCode)
        {
            if (!MemoryComponentInformation.ContainsKey(deviceHashCode))
                MemoryComponentInformation.Add(deviceHashCode, new Dictionary<int, MemoryEntry>());
            if (!ComponentInformation.ContainsKey(deviceHashCode))
                ComponentInformation.Add(deviceHashCode, new LinkSensorInfo[MemoryComponentInformation[deviceHashCode].Count]);
            else
                ComponentInformation[deviceHashCode] = new LinkSensorInfo[MemoryComponentInformation[deviceHashCode].Count];


            int count = 0;
            // Order follows the dictionary's enumeration, so positions in the array are not tied
            // to segment or index numbers. Bit 7 of DeviceType is the BLE flag, passed as IsBLE.
            foreach (LinkSensorMemoryEntry memoryEntry in MemoryComponentInformation[deviceHashCode].Values)
            {
                // For example, a DeviceType of 133 yields IsBLE true and type 5.
                ComponentInformation[deviceHashCode][count] = new LinkSensorInfo(memoryEntry.SID, memoryEntry.Name, memoryEntry.ChannelNames, memoryEntry.IsSelected, memoryEntry.IsBLE, (byte)(memoryEntry.DeviceType & 0x7F), memoryEntry.IsLocked, memoryEntry.Mode, memoryEntry.SegmentNumber, memoryEntry.IndexNumber);
                count++;
            }
            return true;

        }


        /// <summary>
        /// Each entry is re-created from the two bytes the serializer produces for it, so the
        /// snapshot holds what those bytes decode to, in objects separate from
        /// MemoryComponentInformation. Devices with no entries are left out. When no device has
        /// entries, the cleared dictionary stays in place instead of being replaced.
        /// </summary>
        internal override void LoadComparisonDictionary()
        {
            MemoryComponentInformation_forComparisonOnly.Clear();
            Dictionary<int, Dictionary<int, MemoryEntry>> memoryComponentInformationWithRawData = new Dictionary<int, Dictionary<int, MemoryEntry>>();
            foreach (int deviceHashCode in MemoryComponentInformation.Keys)
            {
                Dictionary<int, MemoryEntry> deviceInformation = new Dictionary<int, MemoryEntry>();
                foreach (int sid in MemoryComponentInformation[deviceHashCode].Keys)
                {
                    MemoryEntry entry = MemoryComponentInformation[deviceHashCode][sid];
                    LinkSensorMemoryEntry newEntry = new LinkSensorMemoryEntry(entry.SID, entry.Name, entry.ChannelNames, entry.IsSelected, entry.SegmentNumber, entry.IndexNumber, _memorySerializer.GetMemorySensorData(entry));
                    deviceInformation.Add(sid, newEntry);
                }

                if (deviceInformation.Count > 0)
                    memoryComponentInformationWithRawData.Add(deviceHashCode, deviceInformation);
            }
            if (memoryComponentInformationWithRawData.Count > 0)
                MemoryComponentInformation_forComparisonOnly = memoryComponentInformationWithRawData;
        }
        /// <summary>
        /// Decodes the stored Link settings into the ref arguments and returns true. It returns
        /// true without touching them when memory is disabled, and false for a device that is not a
        /// Link. Byte 0 is the mode, bits 0 to 5 of byte 1 are the ANT types, and byte 3 plus bits
        /// 0 to 3 of byte 4 are the BLE types; byte 2 is not read. The device's hash code must
        /// already be a key in DeviceInfoSegmentData.
        /// </summary>
        internal bool GetLinkMode(BaseComms device, ref LINK_TRANSMISSION_MODE mode, ref SensorTrignoLinkANT.ANT_DEVICE_TYPE[] ANTdevices, ref SensorTrignoLinkBT.BT_DEVICE_TYPE[] BLEdevices)
        {
            if (!_memoryEnabled)
                return true;
            if (!device.IsType(TRIGNO_TYPE.LINK))
                return false;
            // A mode byte of 0 or 255 is rejected, leaving mode and both arrays unchanged.
            if (DeviceInfoSegmentData[device.GetHashCode()][0] <= 0 || DeviceInfoSegmentData[device.GetHashCode()][0] >= 255)
            {
                return false;
            }

            mode = (LINK_TRANSMISSION_MODE)DeviceInfoSegmentData[device.GetHashCode()][0];
            List<SensorTrignoLinkANT.ANT_DEVICE_TYPE> antDevices = new List<SensorTrignoLinkANT.ANT_DEVICE_TYPE>();
            List<SensorTrignoLinkBT.BT_DEVICE_TYPE> btDevices = new List<SensorTrignoLinkBT.BT_DEVICE_TYPE>();
            // The lists are filled in bit order; for example, byte 1 of 0x05 gives BIKE_POWER,
            // then HEART_RATE_STRAP.
            if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x01) > 0)
                antDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.BIKE_POWER);
            if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x02) > 0)
                antDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.MOXY);
            if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x04) > 0)
                antDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.HEART_RATE_STRAP);
            if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x08) > 0)
                antDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR);
            if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x10) > 0)
                antDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.CADENCE_SENSOR);
            if ((DeviceInfoSegmentData[device.GetHashCode()][1] & 0x20) > 0)
                antDevices.Add(SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_SENSOR);
            if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x01) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.MOXY);
            if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x02) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.DYNAMOMETER);
            if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x04) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.PORTABLE_WORKOUT_SENSOR);
            if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x08) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.VO2_MASK);
            if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x10) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.HEART_RATE_STRAP);
            if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x20) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.CADENCE_SENSOR);
            if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x40) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_SENSOR);
            if ((DeviceInfoSegmentData[device.GetHashCode()][3] & 0x80) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR);
            // Byte 4 continues the BLE flags past the eight bits of byte 3.
            if ((DeviceInfoSegmentData[device.GetHashCode()][4] & 0x01) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_SENSOR_UNUSED);
            if ((DeviceInfoSegmentData[device.GetHashCode()][4] & 0x02) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR);
            if ((DeviceInfoSegmentData[device.GetHashCode()][4] & 0x04) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR);
            if ((DeviceInfoSegmentData[device.GetHashCode()][4] & 0x08) > 0)
                btDevices.Add(SensorTrignoLinkBT.BT_DEVICE_TYPE.AVANTI);

            ANTdevices = antDevices.ToArray();
            BLEdevices = btDevices.ToArray();
            return true;

        }
        /// <summary>
        /// Writes the same layout GetLinkMode reads, with the same early returns. Bytes 1 to 4 are
        /// zeroed before the flags are added, and types without a bit are skipped. Flags are added
        /// with +=, so each type should appear at most once: MOXY listed twice in ANTdevices gives
        /// 0x04, which GetLinkMode reads back as HEART_RATE_STRAP. This method does not set
        /// MarkedForUpdate.
        /// </summary>
        internal bool UpdateLinkMode(BaseComms device, LINK_TRANSMISSION_MODE mode, SensorTrignoLinkANT.ANT_DEVICE_TYPE[] ANTdevices, SensorTrignoLinkBT.BT_DEVICE_TYPE[] BLEdevices)
        {
            if (!_memoryEnabled)
                return true;
            if (!device.IsType(TRIGNO_TYPE.LINK))
                return false;

            // The mode is stored as its numeric value, and GetLinkMode only accepts 1 to 254 when
            // reading it back.
            DeviceInfoSegmentData[device.GetHashCode()][0] = (byte)mode;
            DeviceInfoSegmentData[device.GetHashCode()][1] = 0;
            // Byte 2 is cleared here, and nothing sets it.
            DeviceInfoSegmentData[device.GetHashCode()][2] = 0;
            foreach (SensorTrignoLinkANT.ANT_DEVICE_TYPE device1 in ANTdevices)
            {
                if (device1 == SensorTrignoLinkANT.ANT_DEVICE_TYPE.BIKE_POWER)
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 0x01;
                else if (device1 == SensorTrignoLinkANT.ANT_DEVICE_TYPE.MOXY)
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 0x02;
                else if (device1 == SensorTrignoLinkANT.ANT_DEVICE_TYPE.HEART_RATE_STRAP)
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 0x04;
                else if (device1 == SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 0x08;
                else if (device1 == SensorTrignoLinkANT.ANT_DEVICE_TYPE.CADENCE_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 0x10;
                else if (device1 == SensorTrignoLinkANT.ANT_DEVICE_TYPE.SPEED_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][1] += 0x20;
            }
            DeviceInfoSegmentData[device.GetHashCode()][3] = 0;
            DeviceInfoSegmentData[device.GetHashCode()][4] = 0;
            foreach (SensorTrignoLinkBT.BT_DEVICE_TYPE device2 in BLEdevices)
            {
                if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.MOXY)
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 0x01;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.DYNAMOMETER)
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 0x02;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.PORTABLE_WORKOUT_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 0x04;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.VO2_MASK)
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 0x08;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.HEART_RATE_STRAP)
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 0x10;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.CADENCE_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 0x20;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 0x40;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][3] += 0x80;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_SENSOR_UNUSED)
                    DeviceInfoSegmentData[device.GetHashCode()][4] += 0x01;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][4] += 0x02;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR)
                    DeviceInfoSegmentData[device.GetHashCode()][4] += 0x04;
                else if (device2 == SensorTrignoLinkBT.BT_DEVICE_TYPE.AVANTI)
                    DeviceInfoSegmentData[device.GetHashCode()][4] += 0x08;

            }
            return true;
        }
        /// <summary>
        /// Does nothing when memory is disabled; otherwise the device's hash code must already be a
        /// key of MemoryComponentInformation. The sensor is marked selected before its entry is
        /// built, so the stored entry is always selected.
        /// </summary>
        internal void NewSensor(SensorTrignoLink sensor, BaseComms device)
        {
            if (!_memoryEnabled)
                return;
            var deviceHashCode = device.GetHashCode();
            int sid = sensor.Sid;
            sensor.IsSelected = true;
            int segmentNumber, indexNumber;
            if (MemoryComponentInformation[deviceHashCode].ContainsKey(sid))
            {
                segmentNumber = MemoryComponentInformation[deviceHashCode][sid].SegmentNumber;
                indexNumber = MemoryComponentInformation[deviceHashCode][sid].IndexNumber;
            }
            else
            {
                // New SIDs take the next slot, four per segment starting at segment 2. With 5
                // remembered sensors the slot is segment 3, index 1; with 0 it is segment 2, index
                // 0. A known SID keeps its earlier slot.
                segmentNumber = (RememberedSensorCount / 4) + 2;
                indexNumber = RememberedSensorCount % 4;
            }

            // The BLE flag comes from whether the sensor is a SensorTrignoLinkBT, and the type and
            // mode are stored as bytes. MarkedForUpdate is set only when the base class reports
            // the entry as added.
            if (AddSensorMemoryEntry(new LinkSensorMemoryEntry(sensor.Sid, sensor.FriendlyName, sensor.Chans.Select(channel => channel.Name).ToList(), sensor.IsSelected, segmentNumber, indexNumber, sensor is SensorTrignoLinkBT, (byte)sensor.Type, sensor.Properties.MemoryLock, sensor.LinkMode), device, false))
            {
                this.MarkedForUpdate = true;
            }


        }

        /// <summary>
        /// Bytes 0 and 1 of this result are what the fullSensorData constructor of
        /// LinkSensorMemoryEntry decodes.
        /// </summary>
        internal byte[] GetMemorySensorData(MemoryEntry entry)
        {
            return _memorySerializer.GetMemorySensorData(entry);
        }
    }
}
