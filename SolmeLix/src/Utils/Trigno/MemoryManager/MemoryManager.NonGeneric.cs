/*
 * Keeps, for each device keyed by its comms object's hash code, the remembered paired sensors, and
 * moves them between flash, pairing events and API profile arrays. InitialRead loads segment 0,
 * the version byte in segment 511, the count in segment 1 and sensor entries from segment 2 into
 * PairingOrderMemory. NewSensor adds or updates entries and sets MarkedForUpdate.
 * UpdateDeviceMemory erases flash and rewrites every segment when the memory differs from the
 * comparison snapshot. Flash is touched only in MemoryRemovedMode and never for Centro devices.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using SolmeLix.DataSources;
using SolmeLix.Components;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Components.TrignoLink;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Pipelines;
using SolmeLix.Exceptions;


using Plugin.BLE.Abstractions.Contracts;

using RJCP.IO.Ports;

using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using SolmeLix.Utils.MemorySerializer;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    internal class MemoryManager
    {
        // Database as a whole
        internal MEMORY_OPERATIONS mMemoryOp = MEMORY_OPERATIONS.MemoryRemovedMode;

        /// <summary>
        /// Must be set before any flash read or write; those calls use it without a null check,
        /// except ConstructMemorySegment, which zero-fills when it is null.
        /// </summary>
        internal IDeviceMemorySerializer? MemorySerializer;


        // A record of the sensors that have been paired to an individual base, or a transmitter. should be member of pipeline object
        private Dictionary<int, SensorInfo[]> ComponentInformation = new Dictionary<int, SensorInfo[]>();

        // The job of this is to read bits stored in the "magic" primary lookup table of the FLASH Memory 
        internal Dictionary<int, byte> MemoryVersion = new Dictionary<int, byte>(); // sets the version at connection
        /// <summary>
        /// Written into the first byte of segment 511 after each rewrite; InitialRead loads sensor
        /// segments only for this version or 10.
        /// </summary>
        private static readonly byte LatestMemoryVersion = 13;


        /// <summary>
        /// A single count shared by all devices, not kept per hash code; it sets how many segments
        /// are read and written and where a new sensor goes.
        /// </summary>
        private int RememberedSensorCount;
        /// <summary>
        /// Raw segment 0 per device from the connection read; it is written back unchanged as
        /// segment 0 on every rewrite.
        /// </summary>
        protected Dictionary<int,byte[]> DeviceInfoSegmentData = new Dictionary<int, byte[]>();


        // Memory structured for writing: index->slot->sensor_id
        internal Dictionary<int, Dictionary<int, MemoryEntry>> PairingOrderMemory = new Dictionary<int, Dictionary<int, MemoryEntry>>();
        /// <summary>
        /// Compared with PairingOrderMemory in MemoryHasChanged; a device hash or sensor ID missing
        /// from it counts as a change.
        /// </summary>
        internal Dictionary<int, Dictionary<int, MemoryEntry>> PairingOrderMemory_forComparisonOnly = new Dictionary<int, Dictionary<int, MemoryEntry>>();
        private Dictionary<int, byte[]> DeviceInfoSegmentData_forComparisonOnly = new Dictionary<int, byte[]>();

        /// <summary>
        /// Set in InitialRead; Trigno Link devices skip quarantine marking and get extra handling
        /// in MemoryHasChanged.
        /// </summary>
        internal Dictionary<int,SolmeLix.EvrelixDevices.SourceType> DeviceType = new Dictionary<int, SourceType>();
        /// <summary>
        /// Set when NewSensor adds or replaces an entry; UpdateDeviceMemory clears it when it finds
        /// no change or finishes writing.
        /// </summary>
        internal bool MarkedForUpdate = false;

        // This checks for an unsafe exit - for our (Trigno RF) usage, this means they didn't manually disconnect the base station from the software - whether by selecting a "Disconnect" option or removing the system
        internal bool mUnsafeExitDetected = false;
        #region settings
        /// <summary>
        /// Replaces the stored profiles for this hash, then merges them into pairing memory.
        /// </summary>
        public bool AssertComponentInformation(int deviceHashCode, SensorInfo[] componentSpecificMemoryProfiles)
        {
            // Leaving MemoryRemovedMode turns off every flash read and write below, since all of
            // them are guarded by that mode.
            mMemoryOp = MEMORY_OPERATIONS.Hybrid;

            if (!ComponentInformation.ContainsKey(deviceHashCode))
            {
                ComponentInformation.Add(deviceHashCode, componentSpecificMemoryProfiles);
            }
            else
            {
                ComponentInformation[deviceHashCode] = componentSpecificMemoryProfiles;
            }

            return this.UpdatePairingOrderMemory(deviceHashCode);
        }

        /// <summary>
        /// Never throws for an unknown hash; the rebuild creates empty structures, so the result is
        /// then an empty array.
        /// </summary>
        public SensorInfo[] RetrieveComponentInformation(int deviceHashCode)
        {
            this.UpdatePairingOrderModel(deviceHashCode);
            return ComponentInformation[deviceHashCode];
        }

        // Adds to the PairingOrderDictionary (pipeline memory from API 1.2-)
        internal bool UpdatePairingOrderMemory(int deviceHashCode)
        {
            // No dictionary exists until InitialRead or RetrieveComponentInformation creates one;
            // until then nothing is merged and the caller sees false.
            if (!PairingOrderMemory.ContainsKey(deviceHashCode))
                return false;

            // Each profile replaces the entry with the same SID or adds one; remembered sensors
            // missing from the profiles stay. With duplicate SIDs, the last profile wins.
            foreach (SensorInfo individualSensorMemory in ComponentInformation[deviceHashCode])
            {
                TrignoSensorMemoryEntry sensorMemoryEntry = new TrignoSensorMemoryEntry(
                    individualSensorMemory.SID,
                    individualSensorMemory.Name,
                    individualSensorMemory.ChannelNames,
                    individualSensorMemory.SegmentNumber,
                    individualSensorMemory.IndexNumber,
                    individualSensorMemory.StickerNumber,
                    individualSensorMemory.SlotNumber,
                    individualSensorMemory.Mode,
                    individualSensorMemory.Dio_0,
                    individualSensorMemory.Dio_1,
                    individualSensorMemory.Dio_6,
                    individualSensorMemory.qFlag);

                // Sticky: any quarantined profile sets the flag, and nothing here clears it.
                mUnsafeExitDetected |= individualSensorMemory.qFlag;

                if (PairingOrderMemory[deviceHashCode].ContainsKey(individualSensorMemory.SID))
                {
                    PairingOrderMemory[deviceHashCode][individualSensorMemory.SID] = sensorMemoryEntry;
                }
                else
                {
                    PairingOrderMemory[deviceHashCode].Add(individualSensorMemory.SID, sensorMemoryEntry);
                }

            }
            return true;
        }

        // updates the API model of sensor pairing info (pipeline SensorMemoryProfile memory for .2-, and we are creating SensorInfo compatible "SensorInfo" object as well)
        internal bool UpdatePairingOrderModel(int deviceHashCode)
        {
            // Creating the dictionary here makes a later AssertComponentInformation succeed, but
            // makes InitialRead's Add for the same hash throw.
            if (!PairingOrderMemory.ContainsKey(deviceHashCode))
                PairingOrderMemory.Add(deviceHashCode, new Dictionary<int, MemoryEntry>());

            if (!ComponentInformation.ContainsKey(deviceHashCode))
            {
                // The array length equals the entry count, and the slots are filled in the
                // dictionary's enumeration order.
                ComponentInformation.Add(deviceHashCode, new SensorInfo[PairingOrderMemory[deviceHashCode].Count]);
            }
            else
            {
                ComponentInformation[deviceHashCode] = new SensorInfo[PairingOrderMemory[deviceHashCode].Count];
            }

            int i = 0;
            // The foreach casts each value, so every entry must be a TrignoSensorMemoryEntry; a
            // LinkSensorMemoryEntry would throw InvalidCastException.
            foreach (TrignoSensorMemoryEntry entry in PairingOrderMemory[deviceHashCode].Values)
            {
                ComponentInformation[deviceHashCode][i] = new SensorInfo(
                    entry.SID,
                    entry.Name,
                    entry.ChannelNames,
                    entry.StickerNumber,
                    entry.SlotNumber,
                    entry.Mode,
                    entry.DIO_0,
                    entry.DIO_1,
                    entry.DIO_6,
                    entry.QuarantineFlag,
                    entry.SegmentNumber,
                    entry.IndexNumber);

                i++;
            }
            return true;
        }

        /// <summary>
        /// True only in Off mode, where InitialRead, NewSensor and quarantine marking return at
        /// once.
        /// </summary>
        internal bool MEMORY_OFF { get { return mMemoryOp == MEMORY_OPERATIONS.Off; } }
        /// <summary>
        /// False when no version was recorded; a byte of 13 read from segment 511 gives true.
        /// </summary>
        internal bool IsLatest(int hashCode) { return MemoryVersion.ContainsKey(hashCode) && (MemoryVersion[hashCode] == LatestMemoryVersion); }
        #endregion

        #region memory operations
        #region read
        /// <summary>
        /// Builds the device's pairing memory at connection. It must run once per device, before
        /// NewSensor or UpdateDeviceMemory look up its hash.
        /// </summary>
        public void InitialRead(BaseComms device, SourceType dsType)
        {
            if (MEMORY_OFF)
                return;

            Dictionary<int, MemoryEntry> InformationDictionary = new Dictionary<int, MemoryEntry>();
            // Dictionary.Add throws if this hash is already present, for example after an earlier
            // InitialRead or RetrieveComponentInformation.
            PairingOrderMemory.Add(device.GetHashCode(), InformationDictionary);
            DeviceType.Add(device.GetHashCode(), dsType);

            ReadDeviceInfoDataSegment(device); // slowest operation is first read

            // just assume the memory is the latest; otherwise, all of this is unnecessary.
            if (CheckForFlagAtEndOfFile(device))
            {
                // Also reached outside MemoryRemovedMode and for Centro devices, because the
                // version check returns true without reading; these two reads then do nothing
                // under their shared guard.
                ReadMemoryCountSegment(device);
                ReadAllSensorSegments(device);
            }
            else if (this.MemoryVersion[device.GetHashCode()] == 10)
            {
                // Version 10 memory is read with the same count and segment layout as the latest
                // version.
                ReadMemoryCountSegment(device);
                ReadAllSensorSegments(device);
            }
            // Empty virtual hook in this class, called after loading and again by
            // UpdateDeviceMemory before a rewrite.
            LoadComparisonDictionary();
        }

        /// <summary>
        /// Reads segment 0 under the same mode and device guard as every other flash access;
        /// ConstructDataToBeEdited later needs this entry for the device.
        /// </summary>
        internal void ReadDeviceInfoDataSegment(BaseComms device)
        {
            if (mMemoryOp == MEMORY_OPERATIONS.MemoryRemovedMode && !device.IsType(TRIGNO_TYPE.CENTRO))
            {
                byte[] dataResponse = this.MemorySerializer.ReadMemory(device, 0);
                DeviceInfoSegmentData.Add(device.GetHashCode(), dataResponse);
            }
        }

        /// <summary>
        /// Records the first byte of segment 511 as the device's memory version and compares it
        /// with LatestMemoryVersion. When flash is not read, the version is set to the latest and
        /// true is returned. Add throws if this hash already has a version.
        /// </summary>
        private bool CheckForFlagAtEndOfFile(BaseComms device)
        {
            if (mMemoryOp == MEMORY_OPERATIONS.MemoryRemovedMode && !device.IsType(TRIGNO_TYPE.CENTRO))
            {
                byte[] dataResponse = this.MemorySerializer.ReadMemory(device, 511);
                MemoryVersion.Add(device.GetHashCode(), dataResponse[0]);
            }
            else
            {
                MemoryVersion[device.GetHashCode()] = LatestMemoryVersion;
                return true;
            }
            return (MemoryVersion[device.GetHashCode()] == LatestMemoryVersion);
        }
        private void ReadMemoryCountSegment(BaseComms device)
        {
            if (mMemoryOp == MEMORY_OPERATIONS.MemoryRemovedMode && !device.IsType(TRIGNO_TYPE.CENTRO))
            {
                byte[] dataResponse = this.MemorySerializer.ReadMemory(device, 1);
                // The count is big-endian in the first two bytes: 0x00,0x05 gives 5.
                RememberedSensorCount = (dataResponse[0] << 8) | dataResponse[1];
                // A stored value of 0xFFFF is treated as no remembered sensors.
                if (RememberedSensorCount == 0xFFFF)
                {
                    RememberedSensorCount = 0;
                }
            }
        }

        private void ReadAllSensorSegments(BaseComms device)
        {
            if (mMemoryOp == MEMORY_OPERATIONS.MemoryRemovedMode && !device.IsType(TRIGNO_TYPE.CENTRO))
            {
                int segmentCount = GetSegmentCount();
                // Sensor segments start at 2. With 5 remembered sensors GetSegmentCount returns 4,
                // so segments 2 and 3 are parsed.
                for (int i = 2; i < segmentCount; i++)
                {
                    // mUnsafeExitDetected is passed by reference, so parsing can change the flag.
                    MemoryEntry[] parsedMemoryEntries = this.MemorySerializer.ConvertToMemoryEntries(device,i,ref mUnsafeExitDetected);

                    foreach (MemoryEntry memoryEntry in parsedMemoryEntries)
                    {
                        // The initialization flag stops the count read from segment 1 from being
                        // raised again for each loaded entry.
                        AddSensorMemoryEntry(memoryEntry, device, true);
                    }
                }
            }
        }

        /// <summary>
        /// A null entry is ignored and reports true; SID 0xFFFFFF is rejected with false. A known
        /// SID is replaced and reports true. A new SID is added; outside initialization it raises
        /// the count and reports true, during initialization it reports false and leaves the count
        /// alone.
        /// </summary>
        private bool AddSensorMemoryEntry(MemoryEntry entry, BaseComms device, bool initialization_dontUpdateSensorCount = false)
        {
            bool addSuccess = true;
            if (entry == null)
            {
                return addSuccess;
            }
            int sensorID = entry.SID;

            if (sensorID == 0xFFFFFF)
            {
                return false; // was open slot
            }

            if (PairingOrderMemory[device.GetHashCode()].ContainsKey(sensorID))
            {
                PairingOrderMemory[device.GetHashCode()][sensorID] = entry;
            }
            else
            {
                PairingOrderMemory[device.GetHashCode()].Add(sensorID, entry);
                if (!initialization_dontUpdateSensorCount) // this was added to prevent incrementing the RememberedSensorCount during the InitialRead operation, while leaving most of the code untouched
                {
                    RememberedSensorCount++;
                }
                else
                {
                    addSuccess = false;
                }
            }
            return addSuccess;
        }
        #endregion
        #region write
        /// <summary>
        /// Records an RF sensor when it is paired; later UpdateDeviceMemory calls write it to
        /// flash.
        /// </summary>
        internal void NewSensor(SensorTrignoRf sensor, BaseComms device)
        {
            if (MEMORY_OFF)
                return;

            int sensorID = sensor.Properties.Sid;

            int segmentNumber, indexNumber;
            // The lookup throws KeyNotFoundException unless InitialRead created this device's
            // dictionary.
            if (PairingOrderMemory[device.GetHashCode()].ContainsKey(sensorID))
            {
                // A sensor that is already remembered keeps its segment and index, so re-pairing
                // never moves it.
                segmentNumber = PairingOrderMemory[device.GetHashCode()][sensorID].SegmentNumber;
                indexNumber = PairingOrderMemory[device.GetHashCode()][sensorID].IndexNumber;
            }
            else
            {
                // New sensors fill four positions per segment from segment 2: with 5 remembered,
                // the new one gets segment 3, index 1.
                segmentNumber = ((RememberedSensorCount) / 4) + 2;
                indexNumber = RememberedSensorCount % 4;
            }

            // With the initialization flag off, both a replacement and a new sensor return true,
            // so every pairing marks memory for update.
            if (AddSensorMemoryEntry(new TrignoSensorMemoryEntry(sensorID,
                sensor.FriendlyName,
                sensor.Chans.Select(channel => channel.Name).ToList(),
                segmentNumber,
                indexNumber,
                sensor.PairNumber,
                sensor.Slots[0],
                sensor.Configuration.AvailableSampleModes[sensor.DefaultMode],
                sensor.Configuration.DigitalOutput0,
                sensor.Configuration.DigitalOutput1,
                sensor.Configuration.DigitalOutput2,
                false), device))
            {
                MarkedForUpdate = true;
            }
        }

        /// <summary>
        /// Same placement rule as the RF overload. The entry also records whether the sensor is a
        /// Bluetooth Link sensor, its type as a byte, its memory lock and its link mode.
        /// </summary>
        internal void NewSensor(SensorTrignoLink sensor, BaseComms device)
        {
            if (MEMORY_OFF)
                return;

            int segmentNumber, indexNumber;
            int sensorID = sensor.Sid;
            if (PairingOrderMemory[device.GetHashCode()].ContainsKey(sensorID))
            {
                segmentNumber = PairingOrderMemory[device.GetHashCode()][sensorID].SegmentNumber;
                indexNumber = PairingOrderMemory[device.GetHashCode()][sensorID].IndexNumber;
            }
            else
            {
                segmentNumber = ((RememberedSensorCount) / 4) + 2;
                indexNumber = RememberedSensorCount % 4;
            }

            if (AddSensorMemoryEntry(new LinkSensorMemoryEntry(sensor.Sid,
                sensor.FriendlyName,
                sensor.Chans.Select(channel => channel.Name).ToList(),
                segmentNumber,
                indexNumber,
                (sensor is SensorTrignoLinkBT),
                (byte)sensor.Type,
                sensor.Properties.MemoryLock,
                sensor.LinkMode), device))
            {
                MarkedForUpdate = true;
            }
        }

        /// <summary>
        /// Sets the quarantine flag on remembered RF sensors in the list. A null list, a Trigno
        /// Link device or a sensor not in memory changes nothing. Segments and indexes stay put,
        /// and MarkedForUpdate is not touched.
        /// </summary>
        internal void CheckQuarantineFlags(BaseComms device, List<SensorTrignoRf>? quarantineList)
        {
            if (MEMORY_OFF)
                return;
            if (quarantineList != null)

            {
                if (DeviceType[device.GetHashCode()] != SourceType.TRIGNO_LINK)
                {
                    foreach (SensorTrignoRf sens in quarantineList)
                    {
                        if (PairingOrderMemory[device.GetHashCode()].ContainsKey(sens.Properties.Sid))
                        {
                            (PairingOrderMemory[device.GetHashCode()][sens.Properties.Sid] as TrignoSensorMemoryEntry).QuarantineFlag = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Quarantine marking runs before the mode check, so it applies even when no flash write
        /// follows. Writing needs MemoryRemovedMode, a non-Centro device and a change reported by
        /// MemoryHasChanged; otherwise the method returns true.
        /// </summary>
        internal bool UpdateDeviceMemory(BaseComms device, List<SensorTrignoRf>? quarantineList = null)
        {
            bool returnSuccess = true;

            CheckQuarantineFlags(device, quarantineList);

            if (mMemoryOp != MEMORY_OPERATIONS.MemoryRemovedMode || device.IsType(TRIGNO_TYPE.CENTRO))
                return returnSuccess;

            if (this.MemoryHasChanged())
            {
                LoadComparisonDictionary();
            }
            else
            {
                // In the unchanged case the pending mark is dropped without a write.
                MarkedForUpdate = false;
                return returnSuccess;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();

            ApiTrace.Message("Writing memory, do not close the program or unplug your Trigno system.");
            // The rewrite starts only when EraseFlash returns its type's default value; otherwise
            // the method returns false and MarkedForUpdate stays set.
            if (device.EraseFlash() == default)
            {

                Dictionary<int, byte[]> dataToBeEdited;
                dataToBeEdited = ConstructDataToBeEdited(device);

                // write all data (both memory segments and root block) to memory
                foreach (int dataSegment in dataToBeEdited.Keys)
                {
                    // A true result from WriteMemory is logged as a failed segment and makes the
                    // method return false; the remaining segments are still written.
                    if (this.MemorySerializer.WriteMemory(device, dataSegment, dataToBeEdited[dataSegment]))
                    {
                        ApiTrace.Message("Could not write segment {0} to base memory", dataSegment);
                        returnSuccess = false;
                    }
                }

                // and latest memory for futureproofing (will go as "FF" if APIs are 12 and 13, and 13 this func will not be called to overwrite fields it does not know of)
                byte[] versionInfo = new byte[32];
                // On the next InitialRead this byte matches LatestMemoryVersion, so the count and
                // sensor segments are loaded.
                versionInfo[0] = LatestMemoryVersion;
                if (this.MemorySerializer.WriteMemory(device, 511, versionInfo))
                {
                    ApiTrace.Message($"Could not write segment 511 to base memory");
                    returnSuccess = false;
                }
            }
            else
            {
                return false;
            }

            // Integer division: 2500 ms is reported as 2 seconds.
            ApiTrace.Message($"Finished writing memory, it took {sw.ElapsedMilliseconds / 1000} seconds");

            this.MarkedForUpdate = false;
            return returnSuccess;
        }

        private int GetSegmentCount() // returns the amount of segments needed to pair the amount of sensors in the list with, even if not full
        {
            // Two fixed segments plus one for each started group of four: 0 sensors gives 2, 4
            // gives 3, 5 gives 4.
            int segments = 2;
            segments += (RememberedSensorCount / 4);
            if (RememberedSensorCount % 4 > 0)
                segments++;
            return segments;
        }

        /// <summary>
        /// Builds the full flash image: segment 0 from the connection read, segment 1 with the
        /// count, and four entries per segment from 2 on. Open positions are left null and written
        /// as zeros.
        /// </summary>
        private Dictionary<int, byte[]> ConstructDataToBeEdited(BaseComms device)
        {

            // create a list of memory entries to each memory segment, including empty entries
            Dictionary<int, MemoryEntry[]> SegmentInMemoryByIndex = new Dictionary<int, MemoryEntry[]>();
            int segmentCount = GetSegmentCount();
            for (int segNumber = 2; segNumber < segmentCount; segNumber++)
            {
                MemoryEntry[] memSegment = new MemoryEntry[4];
                for (int slot = 0; slot < 4; slot++)
                {
                    memSegment[slot] = GetEntryBySegmentIndex(device, segNumber, slot);
                }
                SegmentInMemoryByIndex.Add(segNumber, memSegment);
            }

            // construct a root block
            Dictionary<int, byte[]> CreateBytesForSegments = new Dictionary<int, byte[]>();
            // Throws KeyNotFoundException if segment 0 was never read for this device.
            CreateBytesForSegments.Add(0, DeviceInfoSegmentData[device.GetHashCode()]); // special device memory

            byte[] lookupSegmentData = new byte[32];
            // The cast keeps only the low 16 bits. On a little-endian machine bytes[1] is the high
            // byte, so 5 is stored as 0x00,0x05, the order ReadMemoryCountSegment decodes.
            byte[] bytes = BitConverter.GetBytes((System.UInt16)RememberedSensorCount);

            lookupSegmentData[0] = bytes[1];
            lookupSegmentData[1] = bytes[0];
            CreateBytesForSegments.Add(1, lookupSegmentData);

            // fill the memory segment for writing
            foreach (int segmentNumber in SegmentInMemoryByIndex.Keys)
            {
                CreateBytesForSegments.Add(segmentNumber, ConstructMemorySegment(device.GetHashCode(), SegmentInMemoryByIndex[segmentNumber]));
            }

            return CreateBytesForSegments;
        }

        /// <summary>
        /// Each segment is 32 bytes: four 8-byte slots in index order. A null entry or a missing
        /// serializer leaves its slot zero. Only the first 8 bytes of ConvertToBytes are copied, so
        /// it must return at least 8.
        /// </summary>
        private byte[] ConstructMemorySegment(int commHashIdentifier, MemoryEntry[]? InfoList)
        {
            byte[] MemorySegment = new byte[32];
            for (int i = 0; i < 4; i++)
            {
                byte[] someMemory;
                if (this.MemorySerializer!= null && InfoList[i] != null)
                {
                    someMemory = this.MemorySerializer.ConvertToBytes(InfoList[i]);
                }
                else
                {
                    someMemory = new byte[8];
                } // just get 8 for each sensor

                for (int j = 0; j < 8; j++)
                {
                    MemorySegment[j + (8 * i)] = someMemory[j];
                }
            }
            return MemorySegment;
        }

        /// <summary>
        /// Linear scan of the device's entries; returns the first match, or null for an open
        /// position. If two entries share a segment and index, only one of them is written.
        /// </summary>
        private MemoryEntry GetEntryBySegmentIndex(BaseComms device, int segmentNumber, int indexNumber)
        {
            foreach (MemoryEntry entry in this.PairingOrderMemory[device.GetHashCode()].Values)
            {
                if (entry.SegmentNumber == segmentNumber && entry.IndexNumber == indexNumber)
                {
                    return entry;
                }
            }
            return null;
        }

        #region mock functions for writing
        internal virtual void ResetQuarantineFlags(BaseComms device)
        {

        }

        internal virtual void LoadComparisonDictionary()
        {

        }
        #endregion

        /// <summary>
        /// Returns true once a device hash or sensor ID is missing from the snapshot, or when a
        /// sensor's segment, index, ID or serialized data differs; otherwise false.
        /// </summary>
        internal bool MemoryHasChanged()
        {
            bool returnValue = true;

            // Each device-info array is compared over 32 bytes; a mismatch is carried in
            // returnValue and acted on inside the sensor loop.
            foreach (int hashCode in DeviceInfoSegmentData.Keys)
            {
                if (!DeviceInfoSegmentData_forComparisonOnly.ContainsKey(hashCode))
                {
                    return true;
                }
                for (int index = 0; index < 32; index++)
                {
                    returnValue = returnValue && (DeviceInfoSegmentData[hashCode][index] == DeviceInfoSegmentData_forComparisonOnly[hashCode][index]);
                }
            }
            foreach (int hashCode in PairingOrderMemory.Keys)
            {
                foreach (int sensorKey in PairingOrderMemory[hashCode].Keys)
                {
                    if (!PairingOrderMemory[hashCode].ContainsKey(sensorKey))
                    {
                        return true;
                    }
                    if (!PairingOrderMemory_forComparisonOnly.ContainsKey(hashCode))
                    {
                        return true;
                    }
                    if (!PairingOrderMemory_forComparisonOnly[hashCode].ContainsKey(sensorKey))
                    {
                        return true;
                    }

                    returnValue = returnValue && (PairingOrderMemory[hashCode][sensorKey].SegmentNumber ==
                         PairingOrderMemory_forComparisonOnly[hashCode][sensorKey].SegmentNumber);
                    returnValue = returnValue && (PairingOrderMemory[hashCode][sensorKey].IndexNumber ==
                         PairingOrderMemory_forComparisonOnly[hashCode][sensorKey].IndexNumber);
                    returnValue = returnValue && (PairingOrderMemory[hashCode][sensorKey].SID ==
                        PairingOrderMemory_forComparisonOnly[hashCode][sensorKey].SID);
                    returnValue = returnValue && (this.MemorySerializer.GetMemorySensorData(PairingOrderMemory[hashCode][sensorKey]) ==
                        this.MemorySerializer.GetMemorySensorData(PairingOrderMemory_forComparisonOnly[hashCode][sensorKey]));
                    if (!returnValue)
                    {
                        // For a Trigno Link device, a change also places the current device-info
                        // array reference into the snapshot before returning.
                        if (DeviceType[hashCode] == SourceType.TRIGNO_LINK)
                        {
                            DeviceInfoSegmentData_forComparisonOnly[hashCode] = DeviceInfoSegmentData[hashCode];
                        }
                        return true;
                    }

                }
            }
            return false;
        }
        #endregion
    }
    #endregion
}
