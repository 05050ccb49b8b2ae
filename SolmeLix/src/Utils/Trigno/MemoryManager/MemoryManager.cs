using SolmeLix.Channels;
using SolmeLix.Components.TrignoRf;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Exceptions;
using SolmeLix.Utils.MemorySerializer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    // Base memory manager for the memory of Trigno devices
    internal abstract class MemoryManager<SensorInfoType> where SensorInfoType : SensorInfo
    {
        /// <summary>
        /// Replaced wholesale by AssertComponentInformation and rebuilt from the memory entries by
        /// UpdateComponentInformation, so the array for a device reflects whichever of the two ran
        /// last.
        /// </summary>
        protected readonly Dictionary<int, SensorInfoType[]> ComponentInformation = new Dictionary<int, SensorInfoType[]>();              // The entire memory of a device indexed by its hashcode

        internal Dictionary<int, byte> MemoryVersion = new Dictionary<int, byte>();                                                         // The memory version of the device (incase we change how memory works)
        protected Dictionary<int, byte[]> DeviceInfoSegmentData = new Dictionary<int, byte[]>();                                            // The should-be stored data for a device when written
        private readonly Dictionary<int, byte[]> DeviceInfoSegmentData_forComparisonOnly = new Dictionary<int, byte[]>();                   // The actual data stored in the device, it is used to compare the should-be data to in order to determine if a memory component is actually different and therefore needs to be rewritten
        internal Dictionary<int, Dictionary<int, MemoryEntry>> MemoryComponentInformation = new Dictionary<int, Dictionary<int, MemoryEntry>>();               // Every memory component of all the devices 
        internal Dictionary<int, Dictionary<int, MemoryEntry>> MemoryComponentInformation_forComparisonOnly = new Dictionary<int, Dictionary<int, MemoryEntry>>();    // A comparison copy of all the memory components of all the devices.
        internal Dictionary<int, SourceType> DeviceType = new Dictionary<int, SourceType>();

        protected int RememberedSensorCount;
        /// <summary>
        /// A device whose stored version byte differs from this value gets its count and sensor
        /// segments skipped on the initial read, and the next write stamps this value into segment
        /// 511.
        /// </summary>
        private static readonly byte LatestMemoryVersion = 13;  // Byte value indicating the latest version of memory. This is because we had to change the implementation of memory at some point. If a version mismatch is detected we do not use memory to prevent problems
        internal bool MarkedForUpdate;
        internal bool mUnsafeExitDetected;

        public bool MemoryEnabled
        {
            get { return _memoryEnabled; }
            set { _memoryEnabled = value; }
        }


        protected bool _memoryEnabled;
        protected readonly IDeviceMemorySerializer _memorySerializer;

        /// <summary>
        /// Memory can be switched off at construction; when off, the read and write paths return
        /// without touching the device.
        /// </summary>
        public MemoryManager(IDeviceMemorySerializer memorySerializer, bool memoryEnabled)
        {
            _memorySerializer = memorySerializer;
            _memoryEnabled = memoryEnabled;
        }

        // Set the particular device's component info.
        public bool AssertComponentInformation(int deviceHashCode, SensorInfoType[] deviceComponentInfo)
        {
            if (!ComponentInformation.ContainsKey(deviceHashCode))
            {
                ComponentInformation.Add(deviceHashCode, deviceComponentInfo);
            }
            else
            {
                ComponentInformation[deviceHashCode] = deviceComponentInfo;
            }

            return UpdateMemoryComponentInformation(deviceHashCode);
        }

        // Get the particular device's component info.
        public SensorInfoType[] RetrieveComponentInformation(int deviceHashCode)
        {
            UpdateComponentInformation(deviceHashCode);
            return ComponentInformation[deviceHashCode];
        }

        #region Init and Initial Reads  //------------------------
        // If memory is changed this sources all of the memory read methods and constructs the memory
        public void InitialRead(BaseComms device, SourceType dsType)
        {
            if (!_memoryEnabled)
            {
                return;
            }

            MemoryComponentInformation.Add(device.GetHashCode(), new Dictionary<int, MemoryEntry>());
            DeviceType.Add(device.GetHashCode(), dsType);
            ReadDeviceInfoDataSegment(device);
            // On a version mismatch only segment 0 is kept and no sensors are loaded from the
            // device.
            if (CheckLatestMemoryVersion(device))
            {
                ReadMemoryCountSegment(device);
                ReadAllSensorSegments(device);
            }
            LoadComparisonDictionary();
        }

        // If memory is changed this updates the device info data segment for writes
        internal void ReadDeviceInfoDataSegment(BaseComms device)
        {
            if (!_memoryEnabled || device.IsType(TRIGNO_TYPE.CENTRO))
            {
                return;
            }

            // Segment 0 holds the device info block, which is written back unchanged as segment 0
            // on every rewrite.
            var data = _memorySerializer.ReadMemory(device, 0);
            DeviceInfoSegmentData.Add(device.GetHashCode(), data);
            DeviceInfoSegmentData_forComparisonOnly[device.GetHashCode()] = (byte[])data.Clone();
        }

        // Checks to see if the latest version of memory is being used
        private bool CheckLatestMemoryVersion(BaseComms device)
        {
            // Devices without readable memory are treated as current so the caller goes on to the
            // count and sensor reads, which return early for them anyway.
            if (!_memoryEnabled || device.IsType(TRIGNO_TYPE.CENTRO))
            {
                MemoryVersion[device.GetHashCode()] = LatestMemoryVersion;
                return true;
            }

            // The version byte lives in the first byte of segment 511, the same segment
            // UpdateDeviceMemory writes it to.
            var data = _memorySerializer.ReadMemory(device, 511);
            MemoryVersion.Add(device.GetHashCode(), data[0]);
            return MemoryVersion[device.GetHashCode()] == LatestMemoryVersion;
        }

        // If memory is changed this reads the memory count which specifies how many sensors are in memory
        private void ReadMemoryCountSegment(BaseComms device)
        {
            if (!_memoryEnabled || device.IsType(TRIGNO_TYPE.CENTRO))
            {
                return;
            }

            var data = _memorySerializer.ReadMemory(device, 1);
            // The count is stored big endian in the first two bytes of segment 1; for example 0x00
            // 0x0A gives 10 sensors.
            RememberedSensorCount = (data[0] << 8) + data[1];

            // An erased device reads 0xFF 0xFF, which would otherwise be taken as 65535 sensors.
            if (RememberedSensorCount == 65535)
            {
                // This notates that the device had no memory set
                RememberedSensorCount = 0;
            }
        }

        // If memory is changed this reads all of the sensor segments, segments after 2 define memory for sensors
        private void ReadAllSensorSegments(BaseComms device)
        {
            if (!_memoryEnabled || device.IsType(TRIGNO_TYPE.CENTRO))
            {
                return;
            }

            // Depends on RememberedSensorCount, so ReadMemoryCountSegment must run first.
            var segmentCount = GetSegmentCount();

            for (var i = 2; i < segmentCount; i++)
            {
                var data = _memorySerializer.ReadMemory(device, i);
                // The serializer may set mUnsafeExitDetected while decoding the entries of a
                // segment.
                var entries = _memorySerializer.ConvertToMemoryEntries(data, i, ref mUnsafeExitDetected);
                foreach (var entry in entries)
                {
                    // Passing true keeps the count from growing, since RememberedSensorCount was
                    // already read from segment 1.
                    AddSensorMemoryEntry(entry, device, true);
                }
            }
        }

        // Adds a memory component to memory
        protected bool AddSensorMemoryEntry(MemoryEntry entry, BaseComms device, bool initialization_dontUpdateSensorCount = false)
        {
            var updateRecommended = true;

            if (entry == null)
            {
                return updateRecommended;
            }

            var sid = entry.SID;
            if (sid == 0xFFFFFF)
            {
                return false;
            }

            if (MemoryComponentInformation[device.GetHashCode()].ContainsKey(sid))
            {
                // An existing SID is overwritten in place without changing the count, so
                // duplicates never take a second slot.
                MemoryComponentInformation[device.GetHashCode()][sid] = entry;
            }
            else
            {
                MemoryComponentInformation[device.GetHashCode()].Add(sid, entry);
                if (!initialization_dontUpdateSensorCount)
                {
                    RememberedSensorCount++;
                }
                else
                {
                    updateRecommended = false;
                }
            }
            return updateRecommended;
        }

        // Looks at all of the memory components and loads the comparison dictionary, which is then compared to to see if memory is in sync
        internal abstract void LoadComparisonDictionary();

        // When starting acquisition this checks to see if any of the sensors that need to be acquired were unsafe exited. Those that were are marked with the Q flag for quarantine.
        internal void CheckQuarantineFlags(BaseComms device, List<SensorTrignoRf> quarantineList)
        {
            if (!_memoryEnabled)
            {
                return;
            }

            if (quarantineList != null && DeviceType[device.GetHashCode()] != SourceType.TRIGNO_LINK)
            {
                foreach (var sensor in quarantineList)
                {
                    // The cast assumes every entry in this manager is a TrignoSensorMemoryEntry.
                    if (MemoryComponentInformation[device.GetHashCode()].ContainsKey(sensor.Properties.Sid))
                    {
                        ((TrignoSensorMemoryEntry)MemoryComponentInformation[device.GetHashCode()][sensor.Properties.Sid]).QuarantineFlag = true;
                    }
                }
            }
        }
        #endregion //--------------

        // Abstract function that updates the memory storages' component info
        internal abstract bool UpdateMemoryComponentInformation(int deviceHashCode);
        
        // Abstract function that updates the component info based on memory storage
        internal abstract bool UpdateComponentInformation(int deviceHashCode);

        #region Writing memory  //----------------
        // Checks to see if any of the memory has changed, if it has then the base memory is erased and then it amends the memory with the new information
        internal bool UpdateDeviceMemory(BaseComms device, List<SensorTrignoRf> quarantineList = null)
        {
            CheckQuarantineFlags(device, quarantineList);

            if (!_memoryEnabled || device.IsType(TRIGNO_TYPE.CENTRO))
            {
                return true;
            }

            var success = true;

            if (MemoryHasChanged())
            {
                // The comparison copy is refreshed before writing, so a failed write below is not
                // retried automatically by a later change check.
                LoadComparisonDictionary();
            }
            else
            {
                MarkedForUpdate = false;
                return success;
            }

            var watch = new System.Diagnostics.Stopwatch();
            watch.Start();

            ApiTrace.Message("Writing memory, do not close the program or unplug your Trigno system.");
            // The whole flash is erased first, so every segment, including device info and count,
            // must be rewritten below. A failed erase returns false with MarkedForUpdate left set.
            if (device.EraseFlash() != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
            {
                return false;
            }

            var writeInfo = ConstructDataToBeWritten(device);    // construct the information to be written to memory

            // Writes the structured construct
            foreach (var writeSegment in writeInfo.Keys)
            {
                // A true result from WriteMemory is treated as a failure for that segment; the
                // remaining segments are still written.
                if (_memorySerializer.WriteMemory(device, writeSegment, writeInfo[writeSegment]))
                {
                    ApiTrace.Message("Could not write segment {0} to base memory", writeSegment);
                    success = false;
                }
            }

            // This writes the latest supported memory version value to the device
            var memVersionBytes = new byte[32];
            // The version is written after the data segments.
            memVersionBytes[0] = LatestMemoryVersion;
            if (_memorySerializer.WriteMemory(device, 511, memVersionBytes))
            {
                ApiTrace.Message("Could not write segment 511 to base memory");
                success = false;
            }

            // Integer division, so 1999 ms is reported as 1 second.
            ApiTrace.Message("Finished writing memory, it took {0} seconds", watch.ElapsedMilliseconds/1000);

            MarkedForUpdate = false;

            return success;
        }
        
        // Calculates how many memory segments are needed
        private int GetSegmentCount()
        {
            var segmentCount = RememberedSensorCount / 4 + 2;
            if (RememberedSensorCount % 4 > 0)
            {
                segmentCount++;
            }
            return segmentCount;
        }

        // Constructs a dictionary with all memory segments as values and the indicies of where they need to be written to as keys
        private Dictionary<int, byte[]> ConstructDataToBeWritten(BaseComms device)
        {
            var segmentCount = GetSegmentCount();

            var memorySegments = new Dictionary<int, MemoryEntry[]>();  // a dictionary of memory segments, each is a byte[32] (MemoryEntry[4]) indexed by the actual memory segment it will be written to

            // Construct the memory segments
            for (var j = 2; j < segmentCount; j++)
            {
                var entryInfo = new MemoryEntry[4];
                for (var i = 0; i < 4; i++)
                {
                    // A slot with no entry yields null and is written as eight zero bytes.
                    var info = GetEntryBySegmentIndex(device, j, i);
                    entryInfo[i] = info;
                }
                memorySegments.Add(j, entryInfo);
            }

            // Throws if segment 0 was never read for this device, as happens for a CENTRO device
            // or a disabled memory.
            var MemoryBlocksToBeWritten = new Dictionary<int, byte[]> { { 0, DeviceInfoSegmentData[device.GetHashCode()] } };// the start of the new construct is whatever would be at the start of the base memory

            // Defines sensor count "struct"
            var countMemorySegment = new byte[32];          // create a container for a memory segment
            var countBytes = BitConverter.GetBytes(RememberedSensorCount);  // turn our count integer into a byte array
            // The count is written big endian into the first two bytes of the segment
            countMemorySegment[0] = countBytes[1];
            countMemorySegment[1] = countBytes[0];
            MemoryBlocksToBeWritten.Add(1, countMemorySegment);

            // Constructs the segments
            foreach (var key in memorySegments.Keys)
            {
                // Construct the actual segment
                var memSection = ConstructMemorySegment(memorySegments[key]);
                MemoryBlocksToBeWritten.Add(key, memSection);
            }

            return MemoryBlocksToBeWritten;
        }

        // Takes the array and constructs a segment out of it.. gets called by the function above for each segment
        private byte[] ConstructMemorySegment(MemoryEntry[] InfoList)
        {
            var memorySegment = new byte[32];
            for (var i = 0; i < 4; i++)
            {
                byte[] infoResult;
                if (_memorySerializer != null && InfoList[i] != null)
                {
                    infoResult = _memorySerializer.ConvertToBytes(InfoList[i]);
                } 
                else
                {
                    infoResult = new byte[8];
                }
                for (var j = 0; j < 8; j++)
                {
                    memorySegment[j + 8 * i] = infoResult[j];
                }
            }
            return memorySegment;
        }

        /// <summary>
        /// A linear search over all entries of the device. If two entries claim the same slot, the
        /// first one found wins.
        /// </summary>
        private MemoryEntry GetEntryBySegmentIndex(BaseComms device, int segmentNumber, int indexNumber)
        {
            foreach (var entry in MemoryComponentInformation[device.GetHashCode()].Values)
            {
                if (entry.SegmentNumber == segmentNumber && entry.IndexNumber == indexNumber)
                {
                    return entry;
                }
            }
            return null;
        }

        // This method looks at the device info memory segment and memory component segment and determines if there is a difference from what is written to the computer and what it should be
        internal bool MemoryHasChanged()
        {
            var unchanged = true;

            // Check device info
            foreach (var hashcode in DeviceInfoSegmentData.Keys)
            {
                if (!DeviceInfoSegmentData_forComparisonOnly.ContainsKey(hashcode))
                {
                    return true;
                }
                for (var i = 0; i < 32; i++)
                {
                    // Assumes both device info blocks are at least 32 bytes long.
                    unchanged = unchanged && DeviceInfoSegmentData[hashcode][i] == DeviceInfoSegmentData_forComparisonOnly[hashcode][i];
                }
            }

            // Check sensor info
            foreach (var hashcode in MemoryComponentInformation.Keys)
            {
                foreach (var key in MemoryComponentInformation[hashcode].Keys)
                {
                    if (!MemoryComponentInformation[hashcode].ContainsKey(key))
                    {
                        return true;
                    }

                    if (!MemoryComponentInformation_forComparisonOnly.ContainsKey(hashcode))
                    {
                        return true;
                    }

                    if (!MemoryComponentInformation_forComparisonOnly[hashcode].ContainsKey(key))
                    {
                        return true;
                    }

                    // check segment number
                    unchanged = unchanged && MemoryComponentInformation[hashcode][key].SegmentNumber == MemoryComponentInformation_forComparisonOnly[hashcode][key].SegmentNumber;
                    // check index number
                    unchanged = unchanged && MemoryComponentInformation[hashcode][key].IndexNumber == MemoryComponentInformation_forComparisonOnly[hashcode][key].IndexNumber;
                    // check sensor type
                    unchanged = unchanged && MemoryComponentInformation[hashcode][key].SID == MemoryComponentInformation_forComparisonOnly[hashcode][key].SID;
                    // check data bytes
                    unchanged = unchanged && _memorySerializer.GetMemorySensorData(MemoryComponentInformation[hashcode][key]) ==
                        _memorySerializer.GetMemorySensorData(MemoryComponentInformation_forComparisonOnly[hashcode][key]);
                    if (!unchanged)
                    {
                        // For a TRIGNO_LINK device the device info comparison copy is brought in
                        // line before reporting the change.
                        if(DeviceType[hashcode] == SourceType.TRIGNO_LINK)
                        DeviceInfoSegmentData_forComparisonOnly[hashcode] = DeviceInfoSegmentData[hashcode];
                        return true;
                    } 
                }
            }

            return false;
        }
        #endregion // -------------------
    }
}
