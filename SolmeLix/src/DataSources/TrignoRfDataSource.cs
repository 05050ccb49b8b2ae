/*
 * Drives a set of USB-attached wireless receiver devices (BASESTATION, CENTRO and LITE BaseComms)
 * as one data source. It counts and identifies the devices, discovers paired sensors, allocates RF
 * slots by bandwidth and turns sensor packets into frames. Every device operation runs one
 * ReadTrignoFrames loop per device in parallel, distinguished by RunMode, and all loops stop
 * together when the shared mRun flag is cleared. Scans, information streaming and sensor
 * assignment record what sensors report into m_NaturalFlatArray, the component registry and the
 * device memory manager. In the run modes, slot packets pass through the nested TrignoHwManager,
 * whose frame builders emit FwFrame objects into the output queue. The expected order is scan or
 * pair, then ConfigureComponents (which may reassign slots and verify them with SensorAssignment
 * scans), then ReadFrames and StopReadFrames, then UnconfigureComponents to restore the natural
 * slot layout.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Signals;
using SolmeLix.Configurations;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.EvrelixDevices;
using SolmeLix.Channels.Trigno;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Exceptions;
using SolmeLix.Components;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Contracts;
using System.ComponentModel;
using Component = SolmeLix.Components.Component;
using SolmeLix.Components.TrignoRf.Legacy;
using SolmeLix.Utils.Trigno;
using SolmeLix.LocalMemory;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolmeLix.Utils.Trigno.MemoryManager;
using SolmeLix.Utils.MemorySerializer;
using SolmeLix.Configurations.DataSource;
using SolmeLix.LocalMemory.BaseMemory;
using static SolmeLix.Utils.TrignoConfiguration;
using SolmeLix.Utils.TrignoCentro;

namespace SolmeLix.DataSources;

#pragma warning disable 1591
internal class TrignoRfDataSource : DataSource, ITrignoRfManager
  {
    /// <summary>
    /// Every slot number below 32 that is not a multiple of 4. When no BASESTATION or CENTRO device
    /// is present, TrignoHwManager drops any placement touching these slots and
    /// GetFlatSensorAssignmentArray leaves them at 0. A LITE-only setup can therefore use only
    /// slots 0, 4, 8, …, 28.
    /// </summary>
    internal static int[] mTrignoLiteBlacklistSlots = new int[] { 1, 2, 3, 5, 6, 7, 9, 10, 11, 13, 14, 15, 17, 18, 19,
      21, 22, 23, 25, 26, 27, 29, 30, 31 };

    /// <summary>
    /// Has two construction paths. With a null pipeline identifier, only the device counts, slot
    /// manager, storage and memory manager are set up, and no device is queried. Otherwise the
    /// devices are counted by type and identified through LoadDeviceInfo, and the device memory
    /// manager runs InitialRead on the first device before saved state is loaded for that same
    /// device.
    /// </summary>
    public TrignoRfDataSource(BaseComms[] bs, string uniquePipelineIdentifier, DeviceMemoryLocalStorageManager<TrignoSensorInfo> localStorageManager, DeviceMemoryLocalStorageManager<TrignoSensorInfo> deprecatedLocalStorageManager)
      : base("Trigno Base Station", uniquePipelineIdentifier)
    {
      // In this branch LiteCount stays at its default of 0, and DSType, Info and
      // m_NaturalFlatArray are left unset. The memory manager gets a flash serializer only when
      // the first device is a BASESTATION.
      if (uniquePipelineIdentifier == null)
      {
        foreach (var bc in bs)
        {
          if (bc.IsType(TRIGNO_TYPE.BASESTATION))
            BaseCount++;
          else if (bc.IsType(TRIGNO_TYPE.CENTRO))
            TorrentCount++;
        }
        mHwManager = new TrignoHwManager(BaseCount + TorrentCount, LiteCount);
        mLocalStorageManager = localStorageManager;
        mDeviceMemoryManager = new TrignoSensorMemoryManager(bs.First().IsType(TRIGNO_TYPE.BASESTATION) ? new TrignoSensorFlashMemorySerializer() : null, false);
        mTrignoComms = bs;

        return;
      }

      DSType = SourceType.TRIGNO_RF;
      BaseCount = 0;
      TorrentCount = 0;
      LiteCount = 0;
      foreach (var bc in bs)
      {
        if (bc.IsType(TRIGNO_TYPE.BASESTATION))
          BaseCount++;
        else if (bc.IsType(TRIGNO_TYPE.CENTRO))
          TorrentCount++;
      }
      // Anything that is neither BASESTATION nor CENTRO counts as a LITE device. For example,
      // three devices with one base and no Centro give LiteCount 2.
      LiteCount = bs.Length - BaseCount - TorrentCount;
      mHwManager = new TrignoHwManager(BaseCount + TorrentCount, LiteCount);

      Info = new List<Dictionary<string, string>>();

      // Each BASESTATION or CENTRO contributes 32 slots and each LITE contributes 8, so one base
      // plus two dongles gives 32 + 16 = 48. CanStream and ShuffleNeeded compare slot demand
      // against this value.
      mNumSensors = MAX_NUM_SENSORS * (BaseCount + TorrentCount) + 8 * LiteCount;

      // Holds, for each device, 32 entries of the sensor ID heard on each slot. Device d owns
      // indices 32*d to 32*d + 31, and 0 marks an empty slot.
      m_NaturalFlatArray = new int[bs.Length * MAX_NUM_SENSORS];

      mTrignoComms = bs;
      ApiTrace.Message("Bases detected: " + BaseCount);
      ApiTrace.Message("Centros detected: " + TorrentCount);
      ApiTrace.Message("Dongles detected: " + LiteCount);

      LoadDeviceInfo();
      foreach (var comp in Info)
        foreach (var kv in comp)
          ApiTrace.Message($"{kv.Key}: {kv.Value}");

      mLocalStorageManager = localStorageManager;
      mDeprecatedLocalStorageManager = deprecatedLocalStorageManager;
      var mm = mLocalStorageManager.MemoryEnabled;

      // The memory manager's serializer follows the first device's type: a flash serializer for
      // BASESTATION or LITE, none for CENTRO. With no devices the manager stays null. Saved state
      // is keyed by the first device's GetHashCode, as every later memory lookup for device 0 is.
      if (mTrignoComms.Length != 0)
      {
        if (mTrignoComms[0].IsType(TRIGNO_TYPE.BASESTATION) || mTrignoComms[0].IsType(TRIGNO_TYPE.LITE))
          mDeviceMemoryManager = new TrignoSensorMemoryManager(new TrignoSensorFlashMemorySerializer(), mm);
        else if (mTrignoComms[0].IsType(TRIGNO_TYPE.CENTRO))
          mDeviceMemoryManager = new TrignoSensorMemoryManager(null, mm);

        mDeviceMemoryManager.InitialRead(mTrignoComms[0], SourceType.TRIGNO_RF);
        mLocalStorageManager.LoadSystemStateFromStorage(mDeviceMemoryManager, mTrignoComms[0].GetHashCode());
      }
    }

    /// <summary>
    /// Builds one Info dictionary per device, in device order, holding its hardware name, firmware
    /// version and ID. It records firmware-based errors through UpdateDataSourceErrors. An
    /// exception from any device is logged and ends the loop, so later devices get no entry.
    /// Returns the first device's dictionary, or an empty one when none was built.
    /// </summary>
    protected override Dictionary<string, string> LoadDeviceInfo()
    {
      try
      {
        for (var x = 0; x < mTrignoComms.Length; x++)
        {
          var info = new Dictionary<string, string>();

          var hardwareDeviceName = "";
          var firmwareVersionLength = 0;
          
          // BASESTATION devices are named through the USB product-string call on their handle and
          // report a 10-byte firmware version. Every other type is queried through
          // TrignoLiteSerialComm and reports 2 bytes.
          if (mTrignoComms[x].IsType(TRIGNO_TYPE.BASESTATION))
          {
            var devString = new StringBuilder(256);
            SLUSBXpressDLL.SI_GetProductString((int) mTrignoComms[x].hUSBDevice!, devString, 0);
            mTrignoComms[x].HardwareDeviceName = (devString.ToString());
            hardwareDeviceName = mTrignoComms[x].HardwareDeviceName;
            firmwareVersionLength = 10;
          }
          else
          {
            TrignoLiteSerialComm.GetProductString((int)mTrignoComms[x].hUSBDevice!, ref hardwareDeviceName);
            firmwareVersionLength = 2;
          }
          
          //Get Product name (Trigno Base USB, Trigno Base RF, Centro)
          info.Add("Hardware Name", hardwareDeviceName);

          //Get Firmware version
          var fw = GetFirmwareVersion(x, firmwareVersionLength);
          info.Add("Current Firmware Version", fw);

          //Get serial number
          var fwBuf = new byte[10];

          var lbl = "Base";
          if (mTrignoComms[x].IsType(TRIGNO_TYPE.LITE))
            lbl = "Dongle";
          else if (mTrignoComms[x].IsType(TRIGNO_TYPE.CENTRO))
            lbl = "Centro";

          // Only the first three of the ten reply bytes are used, read big-endian: bytes 0x01,
          // 0x02, 0x03 give 0x010203 = 66051. The unadjusted value is stored on the device with
          // SetMasterSerialID. A fixed offset is then subtracted, in uint arithmetic, for the
          // displayed ID only. On failure the ID entry is an empty string.
          if (mTrignoComms[x].SendCommandWithReply(PACKET_TYPE.GET_UNIQUE_SERIAL_NUMBER, 0, fwBuf, out var cnt, false, false, false) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
          {
            ApiTrace.Message("Could not acquire base serial address.");
            info.Add(lbl + " ID", "");
          }
          else
          {
            var num = ((uint)fwBuf[0] << 16) | ((uint)fwBuf[1] << 8) | fwBuf[2];
            mTrignoComms[x].SetMasterSerialID(num);
            num -= 15790320;
            info.Add(lbl + " ID", num.ToString());
          }
          Info.Add(info);

          UpdateDataSourceErrors(x, fw);
        }
      }
      catch (Exception e)
      {
        ApiTrace.Message(e.Message);
      }

      return Info.Count > 0 ? 
        Info.First() : 
        new Dictionary<string, string>();
    }

    /// <summary>
    /// Reads firmwareVersionLength bytes and formats them two at a time as hex pairs joined by " |
    /// "; bytes 01 0A 02 00 give "01-0A | 02-00". Only LITE devices throw when the read fails;
    /// other types go on and format the untouched zero-filled buffer. The length must be even,
    /// because each step reads bytes i and i + 1.
    /// </summary>
    internal override string GetFirmwareVersion(int baseIndex, int firmwareVersionLength, bool keepOpen = false)
    {
      var fwBuf = new byte[firmwareVersionLength];

      if (mTrignoComms[baseIndex].SendCommandWithReply(PACKET_TYPE.GET_FIRMWARE_VERSION, 0, fwBuf, out var cnt, false, false, false) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
        if (mTrignoComms[baseIndex].IsType(TRIGNO_TYPE.LITE))
          throw new BaseDetectionFailedException("Failed to acquire base firmware version.");

      var convertedFwString = new StringWriter();
      for (var i = 0; i < fwBuf.Length; i += 2)
      {
        var byteArray = new[] { fwBuf[i], fwBuf[i + 1] };
        convertedFwString.Write(BitConverter.ToString(byteArray));
        if (i + 2 < fwBuf.Length)
          convertedFwString.Write(" | ");
      }

      return convertedFwString.ToString();
    }

    /// <summary>
    /// Adds or clears firmware warnings for one device from its formatted firmware string, and
    /// turns off analog output support for the whole process when needed.
    /// </summary>
    internal override void UpdateDataSourceErrors(int deviceIndex, string firmwareVersion)
    {
      if (mTrignoComms[deviceIndex].IsType(TRIGNO_TYPE.BASESTATION))
      {
        // A BASESTATION adds OutOfDateFirmware when the version check fails, unless firmware
        // requirements are ignored. Nothing here removes that error again.
        if (!IgnoreFirmwareRequirements && !FirmwareVersions.CheckOutOfDateFirmware(FirmwareVersions.Base, firmwareVersion))
        {
          mErrors.Add(DataSourceError.OutOfDateFirmware);
        }
      }
      else if (mTrignoComms[deviceIndex].IsType(TRIGNO_TYPE.LITE))
      {
        // For LITE devices, the position of the current version in the known-version list is
        // compared with the position of the newest available one. An older known version adds
        // NewFirmwareAvailable. The newest version, a newer one, or an unknown one (index -1)
        // removes it.
        var latestLiteVersionIndex =
          FirmwareVersions.LiteFirmwareVersions.GetLiteFirmwareVersions().IndexOf(
            FirmwareVersions.LiteFirmwareVersions.GetAvailableLiteFirmwareVersions().Last());

        var currentLiteVersionIndex =
          FirmwareVersions.LiteFirmwareVersions
            .GetLiteFirmwareVersions()
            .FindIndex(fw =>
              fw.ToString() == firmwareVersion);

        if (currentLiteVersionIndex < latestLiteVersionIndex && currentLiteVersionIndex != -1)
          mErrors.Add(DataSourceError.NewFirmwareAvailable);
        else
          mErrors.Remove(DataSourceError.NewFirmwareAvailable);
      }

      // DAC_ENABLED is static, so one non-BASESTATION device or one incompatible base disables
      // analog output for every instance. This class only ever clears the flag.
      if (!mTrignoComms[deviceIndex].IsType(TRIGNO_TYPE.BASESTATION) ||
          !FirmwareVersions.CheckAnalogOutCompatible(firmwareVersion))
      {
        ApiTrace.Message(mTrignoComms[deviceIndex].HardwareDeviceName + " is not analog out compatible.");
        DAC_ENABLED = false;
      }
    }

    internal int DeviceCount => mTrignoComms.Length;

    /// <summary>
    /// Runs a data collection by giving every device a RunSingleBase reader on its own task. The
    /// call blocks until all readers end, which happens after StopReadFrames clears mRun or a
    /// reader fails. It then cancels cts, writes each device's memory and completes
    /// mRunCompletionState. StopReadFrames waits on m_waitingForCompletionTask and on that
    /// completion source, so both are set before the readers start and released only after cleanup.
    /// </summary>
    internal override async Task ReadFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string, string)> outOfDateSensors, CancellationTokenSource cts)
    {
      // TRIGGERED_SENSORS and SENSOR_INDEX_BY_GUID are static and rebuilt for each run. Each
      // allocated component gets an index in the registry's enumeration order; three allocated
      // sensors get 0, 1 and 2 and a three-entry flag array.
      TRIGGERED_SENSORS = new bool[ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated).Count()];

      SENSOR_INDEX_BY_GUID = new Dictionary<Guid, int>();
      var i = 0;
      foreach (var y in ComponentRegistry.Where(x => x.Value.State == SelectionState.Allocated))
      {
        SENSOR_INDEX_BY_GUID.Add(y.Value.Id, i);
        i++;
      }

      m_waitingForCompletionTask = true;
      mRunCompletionState = new TaskCompletionSource<bool>();
      var readers = new List<Task>();
      // Parallel.For only launches the reader tasks, so several bodies can add to the list at
      // once, and the lock keeps List.Add from racing. Each task blocks on its reader with Wait.
      Parallel.For(0, BaseCount + TorrentCount + LiteCount,
        index =>
        {
          ApiTrace.Message("Starting base reader " + index);
          lock (readers)
          {
            readers.Add(
              Task.Run(() =>
              {
                ReadTrignoFrames(outputQueue, outOfDateSensors, RunMode.RunSingleBase, index).Wait();
              })
            );
          }
          ApiTrace.Message("Finished base reader " + index);
        });

      // Waits for every reader. A cancellation requested through cts does not end them; only mRun
      // does.
      Task.WaitAll(readers.ToArray());

      if (!cts.IsCancellationRequested)
      {
        cts.Cancel();
      }

      foreach (var comm in mTrignoComms)
        mDeviceMemoryManager.UpdateDeviceMemory(comm, null);

      mRunCompletionState.SetResult(true);
      m_waitingForCompletionTask = false;

      ApiTrace.Message("Cleanup finished!");
    }

    /// <summary>
    /// Compares the assignment every device reports, flattened by GetAssignmentPacket, with
    /// m_NaturalFlatArray position by position. It logs and returns false at the first difference.
    /// Unlike the set comparison in PerformSlotAssignment, order matters here: {5, 7} against {7,
    /// 5} fails.
    /// </summary>
    internal bool ConfirmSensorSlots()
    {
      var AssignmentPacket = GetAssignmentPacket();
      for (var a = 0; a < AssignmentPacket.Length; a++)
      {
        if (AssignmentPacket[a] != m_NaturalFlatArray[a])
        {
          ApiTrace.Message("Error with unshuffle, slot {0} is sensor {1} instead of {2}", a, AssignmentPacket[a], m_NaturalFlatArray[a]);
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// The per-device reader loop behind every mode. It opens and starts the device as the mode
    /// requires, reads frames until mRun is cleared, then closes the device and turns what was
    /// heard into components and sensor properties. mRun is shared by all devices' readers, so a
    /// failure that clears it on one device stops every reader. In the run modes, slot packets go
    /// to ProcessFrame and on to outputQueue; in the other modes, SENSOR_INFORMATION packets are
    /// decoded instead.
    /// </summary>
    internal virtual async Task ReadTrignoFrames(BlockingCollection<FwFrame> outputQueue, Dictionary<string, (string deviceType, string firmwareVersion)> outOfDateSensors, RunMode mode, int baseOffset)
    {
      var comm = mTrignoComms[baseOffset];

      // mOutputQueue is shared with ProcessFrame, which adds finished frames to it. ProcessFrame
      // is called only in the run modes, so the null passed by the scan modes is never
      // dereferenced.
      mOutputQueue = outputQueue;
      var timer = new Stopwatch();
      
      var started = false;
      var buf = new byte[256];
      
      // lastUsbFrame and lastFrame start at -1, meaning no frame has been seen yet.
      // ProcessDroppedUsbFrames does nothing until lastUsbFrame holds a real value. lastFrame has
      // one entry per hardware slot of this device.
      var lastUsbFrame = -1;
      var lastFrame = new int[MAX_NUM_SENSORS];
      for (var i = 0; i < MAX_NUM_SENSORS; i++)
        lastFrame[i] = -1;

      var trigger = new TrignoTrigger();

      // Only RunSingleBase, RunDualBase and MonitorDual take the configured trigger and reset it
      // for the run. The other modes get a fresh TrignoTrigger, since they never handle trigger
      // packets.
      if (mode != RunMode.Information && mode != RunMode.MonitorSingle && mode != RunMode.SensorAssignment)
      {
        trigger = (DsConfig as TrignoDsConfig)!.Trigger;
        trigger.PrepForRun();
      }

      // A failed open clears the shared mRun, which also ends the loops of other devices' readers.
      if (!comm.Open())
      {
        ApiTrace.Message("Could not open a connection to base unit " + baseOffset);
        mRun = false;
        return;
      }

      switch (mode)
      {
        case RunMode.SensorAssignment:
          timer = Stopwatch.StartNew();
          started = comm.StartSensorAllocation();
          mRun = true;
          break;
        case RunMode.Information:
          started = comm.StartWithNoTriggers();
          mRun = true;
          break;
        // Monitor scans last AdaptiveScanTime seconds: the post-pair time after pairing and the
        // information time otherwise (2 and 3 by default). m_NaturalFlatArray is replaced with a
        // zeroed array, so the scan rebuilds the slot map from what sensors report.
        case RunMode.MonitorSingle:
        case RunMode.MonitorDual:
          if (PostPairMonitor)
            AdaptiveScanTime = mPostPairScanTime;
          else
            AdaptiveScanTime = mInformationScanTime;
          m_NaturalFlatArray = new int[mTrignoComms.Length * MAX_NUM_SENSORS];
          timer = Stopwatch.StartNew();
          started = comm.StartWithNoTriggers();
          mRun = true;
          break;
        case RunMode.RunSingleBase:
          // When mStartPause is set, it is consumed here and the device starts without triggers.
          if (mStartPause)
          {
            mStartPause = false;
            started = comm.StartWithNoTriggers();
          }
          else
          {
            // The four cases (both triggers, start only, stop only, none) each choose the matching
            // start command. They also set the shared TimeAlignmentUtility flags that TriggerStart
            // and TriggerStop check before accepting a trigger packet.
            if (trigger.Status.startTrig && trigger.Status.stopTrig)
            {
              TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE = true;
              TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE = true;
              TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = true;
              trigger.Status.startFlagAnalog = true;
              trigger.Status.stopFlagAnalog = true;
              started = comm.StartWithTriggers();
              mRun = true;
            }
            else if (trigger.Status.startTrig)
            {
              TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE = true;
              TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = true;
              trigger.Status.startFlagAnalog = true;
              trigger.Status.stopFlagAnalog = true;
              started = comm.StartWithStartTrigger();
              mRun = true;
            }
            else if (trigger.Status.stopTrig)
            {
              TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE = true;
              TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = true;
              trigger.Status.startFlagAnalog = true;
              trigger.Status.stopFlagAnalog = true;
              started = comm.StartWithStopTrigger();
              mRun = true;
            }
            else
            {
              started = comm.Start();
              mRun = true;
            }
          }
          break;
        // In dual-base mode, device 0 starts with a start trigger and then signals baseStartSync.
        // Every other device blocks on that event before a plain start, so device 0 always starts
        // first. Both branches do the same work apart from consuming mStartPause.
        case RunMode.RunDualBase:
          trigger.Status.startTrig = trigger.Status.stopTrig = false;
          trigger.Status.startFlagAnalog = true;
          trigger.Status.stopFlagAnalog = true;
          if (mStartPause)
          {
            mStartPause = false;
            if (baseOffset == 0)
            {
              trigger.Status.startTrig = true;
              started = comm.StartWithStartTrigger();
              baseStartSync.Set();
            }
            else
            {
              baseStartSync.WaitOne();
              started = comm.Start();
            }
          }
          else
          {
            if (baseOffset == 0)
            {
              trigger.Status.startTrig = true;
              started = comm.StartWithStartTrigger();
              baseStartSync.Set();
            }
            else
            {
              baseStartSync.WaitOne();
              started = comm.Start();
            }
          }
          break;
      }

      // A device that fails to start is flushed and closed, and mRun is cleared, which stops every
      // reader.
      if (!started)
      {
        ApiTrace.Message("Could not start base " + baseOffset);
        mRun = false;
        comm.Flush();
        comm.Close();
        return;
      }

      // Each reader sets the state here and resets it to NONE at its end.
      DatasourceState = EXCLUSIVE_STATE.STREAMING;

      // Pairing reservations are discarded here; SmartGetNextSlot rebuilds them from scratch the
      // next time a slot is picked.
      mHwManager.SlotReservedForPair.Clear();
      mHwManager.SlotRangeForPair.Clear();

      // LITE devices use SetTimeouts(1, 1000) while reading and SetTimeouts(1000, 1000) after the
      // loop. The loop treats their NO_FRAME_AVAILABLE result as normal and polls again.
      if (comm.IsType(TRIGNO_TYPE.LITE))
      {
        comm.SetTimeouts(1, 1000);
      }

      // Holds sensors heard that are not yet components, keyed by sensor ID so the first report
      // wins. They become components only after the device is closed. The second dictionary keeps
      // the latest status report per sensor ID.
      var centroDiscoveredSensorsList = new Dictionary<int, (BaseComms comm, int type, int id, string fw, int slotNumber)>();
      var sensorDataList = new Dictionary<int, (float voltage, float percent, int selfTestPassed, int powerOnCount, int powerOnTimeSeconds, int activationCount, int cumulativeChargeTime)>();

      while (mRun)
      {
        // Timed modes end by clearing mRun, which also stops other readers; the current pass still
        // reads and handles one more frame. An AdaptiveScanTime of 3 ends after 3000 ms, and
        // SensorAssignment ends after _slotAllocationTime, 5000 ms by default.
        if (mode == RunMode.MonitorSingle && timer.ElapsedMilliseconds > AdaptiveScanTime * 1000)
        {
          timer.Reset();
          mRun = false;
        }
        if (mode == RunMode.SensorAssignment && timer.ElapsedMilliseconds > _slotAllocationTime)
        {
          timer.Reset();
          mRun = false;
        }

        var result = comm.ReadFrame(out var type, out var count, buf, false, true, false);
        // LITE devices retry NO_FRAME_AVAILABLE until another result arrives or mRun is cleared,
        // and they skip frames with invalid bytes. Any other failure, or any failure on another
        // device type, stops collection for all readers.
        if (result != BaseComms.READ_FRAME_RESULT.SUCCESS)
        {
          if (comm.IsType(TRIGNO_TYPE.LITE) &&
              result == BaseComms.READ_FRAME_RESULT.NO_FRAME_AVAILABLE)
          {
            do
            {
              result = comm.ReadFrame(out type, out count, buf, false, true, false);
              if (result != BaseComms.READ_FRAME_RESULT.NO_FRAME_AVAILABLE)
              {
                break; 
              }
            } while (mRun);
          }
          else if (comm.IsType(TRIGNO_TYPE.LITE) &&
                   result == BaseComms.READ_FRAME_RESULT.INVALID_BYTES)
          {
            type = PACKET_TYPE.NOT_INITIALIZED_OR_UNDEFINED;
            // DON'T RECORD A FRAME
          }
          else
          {
            ApiTrace.Message("Error reading frame, data collection stopping for base " + baseOffset);
            mRun = false;
          }
        }

        if (type == PACKET_TYPE.NOT_INITIALIZED_OR_UNDEFINED)
          continue;

        // A frame of ERROR type, or one whose length does not match its type, means the byte
        // stream has lost alignment. The reader discards bytes one at a time until a fixed start
        // byte followed by a fixed five-byte sequence appears. It then discards 4 more bytes on
        // LITE devices or 16 on others, and starts over with the next frame.
        if (type == PACKET_TYPE.ERROR || !comm.ConfirmLengthOfType(type, count))
        {
          //resync
          ApiTrace.Message("Got a bad frame of type " + type + " and count " + count);
          var first = new byte[1];
          var expectedhex1 = new byte[5];
          var extraStuff = new byte[16];
          do
          {
            first[0] = 0;
            while (first[0] != 0x18)
              comm.Read(1, first);
            comm.Read(5, expectedhex1);
          } while (expectedhex1[0] != 0x17 ||
                   expectedhex1[1] != 0xde ||
                   expectedhex1[2] != 0x15 ||
                   expectedhex1[3] != 0x00 ||
                   expectedhex1[4] != 0x45);

          var extraBytesToClear = comm.IsType(TRIGNO_TYPE.LITE) ? 4 : 16;

          comm.Read(extraBytesToClear, extraStuff);
          ApiTrace.Message("USB resynchronization occurred.");
          continue;
        }

        //Check if a sensor paired packet sneaked in
        if (comm.IsType(TRIGNO_TYPE.LITE) && type == PACKET_TYPE.WIRELESS_SENSOR_DATA && (buf[2] & 127) == 31)
          type = PACKET_TYPE.SENSOR_INFORMATION;

        //process packet here
        switch (type)
        {
          // Battery packets update sensor properties in any mode. Trigger and dropped-frame
          // packets are handled only in the run modes.
          case PACKET_TYPE.BATTERY:
            ProcessFrameTypeBattery(baseOffset, buf);
            break;
          case PACKET_TYPE.START_TRIGGER_INFO:
            if (mode == RunMode.RunSingleBase || mode == RunMode.RunDualBase)
              TriggerStart(buf);
            break;
          case PACKET_TYPE.STOP_TRIGGER_INFO:
            if (mode == RunMode.RunSingleBase || mode == RunMode.RunDualBase)
              TriggerStop(buf);
            break;
          // The first two bytes hold the frame number, big-endian. A jump from the last USB frame
          // first fills the gaps for all slots. The slots flagged in the packet's bitmap then get
          // a dropped frame at this number.
          case PACKET_TYPE.DROPPED_FRAME:
            if (mode == RunMode.RunSingleBase || mode == RunMode.RunDualBase)
            {
              var usbFrame = buf[0] << 8;
              usbFrame += buf[1];
              if (usbFrame != lastUsbFrame)
                ProcessDroppedUsbFrames(baseOffset, usbFrame, lastUsbFrame, lastFrame);
              lastUsbFrame = usbFrame;
              ProcessDroppedFrames(baseOffset, count, buf, lastFrame);
            }
            break;
          case PACKET_TYPE.SENSOR_INFORMATION:
            // From byte 3 on, information packets carry: the slot (low 5 bits of byte 3), the
            // sensor ID in bytes 4 to 6 with byte 4 most significant, the firmware as bytes 7 and
            // 8, the type in byte 9, and battery and usage counters after that. ID bytes 0x01,
            // 0x02, 0x03 become BitConverter input {3, 2, 1, 0}, giving 66051. Firmware bytes 3
            // and 12 give "3-12".
            if (mode == RunMode.Information || mode == RunMode.MonitorSingle ||
                mode == RunMode.MonitorDual || mode == RunMode.SensorAssignment)
            {
              var slotNumber = buf[3] & 31; //bottom bits denote sensor slot
              var sensorType = buf[9];
              var sid = BitConverter.ToInt32(new[] { buf[6], buf[5], buf[4], (byte)0 }, 0);
              var fwVersion = Convert.ToInt32(buf[7]) + "-" + Convert.ToInt32(buf[8]);

              // The devices of a scan share outOfDateSensors, so their readers add to it in turn.
              lock (outOfDateSensors)
              if (!IgnoreFirmwareRequirements)
              {
                // Types 30 and 33 are never flagged. LEGACY_IM and MAIZE each have their own
                // version list; other types from 14 up use FirmwareVersions.Avanti, and lower
                // types use the legacy list. An out-of-date sensor is recorded once by ID. The
                // break leaves the switch case, so that packet adds nothing to the slot map, the
                // components or the sensor data.
                if (sensorType == 30 || sensorType == 33) // nothing is outdated
                {
                  // Do nothing
                } else if (sensorType == TrignoSensorType.LEGACY_IM)
                {
                  if (!FirmwareVersions.CheckOutOfDateFirmware(FirmwareVersions.LegacyIM, fwVersion))
                  {
                    if (!outOfDateSensors.ContainsKey(sid.ToString()))
                      outOfDateSensors.Add(sid.ToString(), (sensorType.ToString(), fwVersion.ToString()));
                    break;
                  }
                } else if (sensorType == TrignoSensorType.MAIZE)
                {
                  if (!FirmwareVersions.CheckOutOfDateFirmware(FirmwareVersions.Maize, fwVersion))
                  {
                    if (!outOfDateSensors.ContainsKey(sid.ToString()))
                      outOfDateSensors.Add(sid.ToString(), (sensorType.ToString(), fwVersion.ToString()));
                    break;
                  }
                } else if (sensorType >= 14)
                {
                  if (!FirmwareVersions.CheckOutOfDateFirmware(FirmwareVersions.Avanti, fwVersion))
                  {
                    if (!outOfDateSensors.ContainsKey(sid.ToString()))
                      outOfDateSensors.Add(sid.ToString(), (sensorType.ToString(), fwVersion.ToString()));
                    break;
                  }
                } else
                {
                  if (!FirmwareVersions.CheckOutOfDateFirmware(FirmwareVersions.Legacy, fwVersion))
                  {
                    if (!outOfDateSensors.ContainsKey(sid.ToString()))
                      outOfDateSensors.Add(sid.ToString(), (sensorType.ToString(), fwVersion.ToString()));
                    break;
                  }
                }
              }

              // Flat position of the slot across devices: device 1, slot 5 gives 32 + 5 = 37.
              var slotLocation = (baseOffset * MAX_NUM_SENSORS) + slotNumber;

              // During sensor assignment, only the slot each sensor reports is recorded, for
              // validateSensorReassignment, and the last report per ID wins. The lock is needed
              // because every device's reader writes this one dictionary.
              if (mode == RunMode.SensorAssignment)
              {
                lock (m_internalSensorNumberVerification)
                {
                  if (!m_internalSensorNumberVerification.ContainsKey(sid))
                    m_internalSensorNumberVerification.Add(sid, slotNumber);
                  else
                    m_internalSensorNumberVerification[sid] = slotNumber;
                }
              }
              else
              {
                // Otherwise the ID is first cleared from any other entry among the first 32
                // positions, so it appears once, and is then stored at its slot.
                // m_RepairSensorsFlag becomes true when the slot held a different non-zero ID, and
                // each later packet overwrites the flag.
                CheckFlatArray(sid);
                m_RepairSensorsFlag = (m_NaturalFlatArray[slotLocation] != 0 && m_NaturalFlatArray[slotLocation] != sid);
                m_NaturalFlatArray[slotLocation] = sid;
              }

              // Only sensors that match no existing component become new. Known sensors keep their
              // component and only get their properties refreshed after the loop.
              if (!Components.Any(sen => sen.Properties.Sid == sid) && !centroDiscoveredSensorsList.ContainsKey(sid))
                centroDiscoveredSensorsList.Add(sid, (comm, sensorType, sid, fwVersion, slotLocation));

              // Battery voltage uses the 10-bit formula on bytes 10 and 11; 819 gives 5 × 819 /
              // 1024 ≈ 4.0 V. The self-test counts as passed only when bits 1 and 2 of byte 12 are
              // both clear. The counters are big-endian: 24 bits for power-on count, 32 for
              // power-on seconds, 24 for activations (bytes 28 to 30), and 24 for charge time,
              // scaled by 256.
              var batteryVoltage = CalculateBatteryVoltage((ushort)((buf[10] << 8) + buf[11]));
              var batteryPercent = CalculateBatteryPercent(batteryVoltage);
              var selfTestPassed = (buf[12] & (1 << 1)) == 0 && (buf[12] & (1 << 2)) == 0 ? 1 : 0;
              var powerOnCount = (buf[13] << 16) + (buf[14] << 8) + buf[15];
              var powerOnTimeSeconds = (buf[16] << 24) + (buf[17] << 16) + (buf[18] << 8) + buf[19];
              var activations = new[] { buf[20], buf[21], buf[22], buf[23], buf[24], buf[25] };
              var cumulativeActivationCount = (buf[28] << 16) + (buf[29] << 8) + buf[30];
              var cumulativeChargeTime = ((buf[31] << 16) + (buf[32] << 8) + buf[33]) * 256;

              sensorDataList[sid] = (batteryVoltage, batteryPercent, selfTestPassed, powerOnCount, powerOnTimeSeconds, cumulativeActivationCount, cumulativeChargeTime);
            }
            break;
          case PACKET_TYPE.WIRELESS_SENSOR_DATA:
            // Sensor data is passed on with its USB frame number after any missing frames are
            // filled. lastFrame then records this frame for the slot, so the next gap is measured
            // from here.
            if (mode == RunMode.RunSingleBase || mode == RunMode.RunDualBase)
            {
              var usbFrame = (buf[0] << 8) + buf[1];
              if (usbFrame != lastUsbFrame)
                ProcessDroppedUsbFrames(baseOffset, usbFrame, lastUsbFrame, lastFrame);
              lastUsbFrame = usbFrame;
              var slotNumber = buf[3] & 31; //bottom bits denote sensor slot
              ProcessFrame(baseOffset, false, buf, slotNumber, (ushort)usbFrame);
              lastFrame[slotNumber] = usbFrame;
            }
            break;
        }
      }

      // Stopping, flushing and closing happen however the loop ended: by timeout, by mRun being
      // cleared elsewhere, or by a read error.
      comm.Stop();
      comm.Flush();
      comm.Close();

      if (comm.IsType(TRIGNO_TYPE.LITE))
      {
        comm.SetTimeouts(1000, 1000);
      }

      // Each discovered sensor becomes a component. CreateSensorGUID gives the same Guid for the
      // same ID and type, so a registry entry under that Guid is removed and replaced.
      foreach (var c in centroDiscoveredSensorsList)
      {
        var compInfo = c.Value;
        var comp = CreateComponent(compInfo.comm, compInfo.type, compInfo.id, compInfo.fw, compInfo.slotNumber);
        
        if(ComponentRegistry.ContainsKey(comp.Id))
        {
          RemovePhysicalComponent(ComponentRegistry[comp.Id]);
        }

        AddPhysicalComponent(comp);
      }

      // Status values from the last report of each sensor ID are copied to every component with
      // that ID.
      foreach(var info in sensorDataList)
      {
        foreach(var sen in Components.Where(sen => sen.Properties.Sid == info.Key))
        {
          sen.Properties.mBatteryVoltage = info.Value.voltage;
          sen.Properties.mBatteryPercent = info.Value.percent;
          sen.Properties.mSelfTestPassed = info.Value.selfTestPassed == 1;
          sen.Properties.mPowerOnCount = info.Value.powerOnCount;
          sen.Properties.mPowerOnTimeSeconds = info.Value.powerOnTimeSeconds; 
          sen.Properties.mActivationCount = info.Value.activationCount;
          sen.Properties.mCumulativeChargeTime = info.Value.cumulativeChargeTime;
        }
      }

      DatasourceState = EXCLUSIVE_STATE.NONE;
    }

    //********
    //* Sensor Shuffle
    //********
    internal List<int> GetSlots(byte x)
    {
      var slots = new List<int>();
      for (var k = 7; k >= 0; k--)
        slots.Add(x & (2 ^ k));
      return slots;
    }

    /// <summary>
    /// Asks each device for the slot assignment it holds and places device d's entries from index
    /// 32*d onward, so device 1's first entry lands at 32. Each per-device packet must fit in its
    /// 32 entries, or CopyTo throws.
    /// </summary>
    public int[] GetAssignmentPacket()
    {
      var flatSensorArray = new int[mTrignoComms.Length * MAX_NUM_SENSORS];
      for (var id = 0; id < mTrignoComms.Length; id++)
      {
        var perBaseReassignment = mTrignoComms[id].GetReassignmentPacket();
        perBaseReassignment.CopyTo(flatSensorArray, id * MAX_NUM_SENSORS);
      }
      return flatSensorArray;
    }

    /// <summary>
    /// Splits a flat array into 32-entry blocks and sends block d to device d; the array needs at
    /// least 32 entries per device. It stops at the first BUSY or FAILURE reply and returns false,
    /// leaving earlier devices with their new assignment.
    /// </summary>
    public bool SendAssignmentPacket(int[] flatAllocationArray)
    {
      for (var id = 0; id < mTrignoComms.Length; id++)
      {
        var perBaseArray = new int[MAX_NUM_SENSORS];
        for (var i = 0; i < MAX_NUM_SENSORS; i++)
        {
          perBaseArray[i] = flatAllocationArray[i + (id * MAX_NUM_SENSORS)];
        }

        var result = mTrignoComms[id].SendReassignmentPacket(perBaseArray);

        if (result == BaseComms.SEND_COMMAND_RESULT.BUSY)
        {
          ApiTrace.Message("Assignment failed as base is currently busy. Perhaps you are scanning?");
          return false;
        }

        if (result == BaseComms.SEND_COMMAND_RESULT.FAILURE)
        {
          ApiTrace.Message("Assignment failed due to unknown error.");
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Chooses the slot layout to send: the dynamic allocation result, the natural layout with
    /// unselected sensors removed, or m_NaturalFlatArray itself (the live array, not a copy). The
    /// first two results always have 32 entries.
    /// </summary>
    internal int[] GetFlatSensorAssignmentArray()
    {
      if (PerformDynamicSlotAllocation)
      {
        var fullMask = new int[MAX_NUM_SENSORS];
        for (var i = 0; i < MAX_NUM_SENSORS; i++)
        {
          // Do not preserve centro slots on a dongle assignment
          if (BaseCount < 1 && TorrentCount < 1 && mTrignoLiteBlacklistSlots.Contains(i))
            continue;
          // Slot i lives at SlotAllocations[i % 4][i / 4], so slot 13 is row 1, column 3. Skipped
          // LITE slots stay 0.
          fullMask[i] = SlotAllocations[i % 4][i / 4];
        }
        var verificationArray = new int[fullMask.Length];
        // Duplication Checker here

        for (var i = 0; i < fullMask.Length; i++)
        {
          // A value already present earlier in the output becomes -1, so each sensor ID keeps only
          // its first slot: {5, 7, 5, -1} gives {5, 7, -1, -1}. The output starts zero-filled and
          // Contains sees those zeros, so a 0 entry (a skipped LITE slot) also turns into -1.
          if (!verificationArray.Contains(fullMask[i]))
            verificationArray[i] = fullMask[i];
          else
            verificationArray[i] = -1;
        }

        return verificationArray;
      }

      // In the quarantine layout, a slot keeps its sensor ID only when a component with that ID is
      // Allocated. Slots of unselected or unknown sensors are sent as 0. Only the first 32 entries
      // are considered.
      if (UnselectedSensorsRequireQuarantine)
      {
        var ret2 = new int[MAX_NUM_SENSORS];
        for (var i = 0; i < MAX_NUM_SENSORS; i++)
        {
          var quaratineComponent = Components.Where(x => x.Properties.Sid == m_NaturalFlatArray[i]).ToArray();

          if (quaratineComponent.Length != 0 && quaratineComponent[0].State == SelectionState.Allocated)
            ret2[i] = m_NaturalFlatArray[i];
          else ret2[i] = 0;
        }
        return ret2;
      }
      
      return m_NaturalFlatArray;
    }

    /// <summary>
    /// A sensor counts as alive unless it is Invalid or its battery fraction is under 0.05 (5 %). A
    /// low reading marks it out of range and reports it through LostComponent.
    /// </summary>
    internal bool SensorAlive(SensorTrignoRf sensor)
    {
      if (sensor.State == SelectionState.Invalid)
        return false;

      if (sensor.Properties.BatteryPercent < .05f)
      {
        ApiTrace.Message("Sensor " + sensor.Id + " is dead, out of range, or docked!");
        sensor.Properties.mOutOfRangeOrOff = true;
        LostComponent(sensor, false);
        return false;
      }

      sensor.Properties!.mOutOfRangeOrOff = false;
      return true;
    }

    /// <summary>
    /// Clears mRun so every reader loop ends, then polls m_waitingForCompletionTask once per second
    /// until ReadFrames has finished its cleanup. It then awaits mRunCompletionState and
    /// reinitialises every frame builder so the next run starts fresh. The polling is a busy spin
    /// that occupies a thread for the whole wait.
    /// </summary>
    internal override async Task StopReadFrames()
    {

      ApiTrace.Message("Waiting for cleanup before stopping data collection");

      mRun = false;

      var sw = new Stopwatch();
      sw.Start();

      while (m_waitingForCompletionTask)
      {
        while (sw.ElapsedMilliseconds < 1000)
        {
        }

        sw.Restart();
      }

      ApiTrace.Message("Stopping data collection");
      await mRunCompletionState.Task;
      mHwManager.ReinitializeRFFRameBuilders();
      ApiTrace.Message("Data Collection Stopped");
    }

    internal override async Task<bool> ScanForComponents()
    {
      return await Task.Run(() => ScanForComponentsInternal());
    }
    /// <summary>
    /// Rebuilds the component list from what sensors report: the registry is cleared, every device
    /// runs a MonitorSingle scan in parallel, and memory entries are refreshed. memorycheck
    /// compares the result with saved pair numbers and may start SafeRestartAsync, while recovering
    /// suppresses the ScanComplete event. SafeRestartAsync calls back in with memorycheck false and
    /// recovering true, which keeps the recursion to one level.
    /// </summary>
    internal async Task<bool> ScanForComponentsInternal(bool memorycheck = true, bool recovering = false)
    {
      if (DatasourceState != EXCLUSIVE_STATE.NONE)
        throw new BaseUSBBusyException("Base is already scanning or streaming.");
      DatasourceState = EXCLUSIVE_STATE.SCANNING;

      var outOfDateSensors = new Dictionary<string, (string sensorType, string firmwareVersion)>();
      await Task.Run(() =>
      {
        ComponentRegistry.Clear();
        ApiTrace.Message("Running Trigno to Scan for components...");

        Parallel.For(0, BaseCount + TorrentCount + LiteCount,
          index =>
          {
            var flipBit = new bool[MAX_NUM_SENSORS];
            var samplingMode = new int[MAX_NUM_SENSORS];
            // The fourth argument is true while scanning and false afterwards. The per-slot arrays
            // are all false, with sample mode 0 for every slot.
            TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[index].ForceSimulatedData, true, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, flipBit, flipBit, flipBit, samplingMode, ref mTrignoComms[index]);

            ReadTrignoFrames(null, outOfDateSensors, RunMode.MonitorSingle, index).Wait();
            ApiTrace.Message("Scan Complete");
            TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[index].ForceSimulatedData, false, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, flipBit, flipBit, flipBit, samplingMode, ref mTrignoComms[index]);
            // Every device's task walks the full component list, so with several devices each
            // component is updated and logged once per device.
            foreach (var c in Components)
            {
              UpdateMemoryComponentInfo(c.Properties.Sid);

              ApiTrace.Message("{0} slots (starting at {1}) occupied by sensor {2} with sticker number {3}", c.Slots.Length, c.Slots[0], c.Properties.Sid, c.PairNumber);

            }
            if (mDeviceMemoryManager.MarkedForUpdate)
              mDeviceMemoryManager.UpdateDeviceMemory(mTrignoComms[index], null);
          });
      });

      // A saved pair number other than -1 that differs from the sensor's first slot counts as a
      // mismatch, for example a stored 5 for a sensor now on slot 9. A mismatch, or an unsafe exit
      // already flagged, starts recovery and blocks here on its result. That result, true when
      // slots still differ after recovery, becomes m_RepairSensorsFlag.
      if (memorycheck)
      {
        bool fileMemoryMismatch = false;

        foreach (var entry in mDeviceMemoryManager.RetrieveComponentInformation(mTrignoComms[0].GetHashCode()))
        {
          foreach (var comp in Components)
          {
            if (comp.Properties.Sid == entry.SID && entry.PairNumber != -1 && comp.Slots[0] != entry.PairNumber)
            {
              fileMemoryMismatch = true;
            }
          }
        }

        mDeviceMemoryManager.mUnsafeExitDetected = mDeviceMemoryManager.mUnsafeExitDetected || fileMemoryMismatch;
        if (mDeviceMemoryManager.mUnsafeExitDetected)
          m_RepairSensorsFlag = Task.Run(() => SafeRestartAsync(fileMemoryMismatch)).Result;
      }

      if (!recovering)
      {
        // The event carries the out-of-date sensors, the unsafe-exit flag and the repair flag.
        // When repair is flagged, every component is afterwards deselected and removed.
        ProcessComponentEvent(ComponentEvent.ScanComplete, null, outOfDateSensors, mDeviceMemoryManager.mUnsafeExitDetected, m_RepairSensorsFlag);

        if (m_RepairSensorsFlag)
        {
          var enabledComponents = Components.Where(x => x.State == SelectionState.Allocated);
          foreach (var comp in enabledComponents)
          {
            await DeselectComponentAsync(comp);
          }

          foreach (var comp in Components)
          {
            RemoveTrignoComponent(comp);
          }

          m_RepairSensorsFlag = false;
        }
      }

      DatasourceState = EXCLUSIVE_STATE.NONE;

      // Saves device 0's memory entries to local storage once the scan is over.
      UpdateSystemStateLocalStorage();

      return true;
    }

    //*******
    //* Stop Information
    //******
    internal bool[] IsInformationStreaming
    {
      // The lock guards only replacing the array; the reader tasks set and clear its elements
      // directly.
      get
      {
        lock (m_isInformationStreamingLock)
          return m_isInformationStreaming;
      }
      set
      {
        lock (m_isInformationStreamingLock)
          m_isInformationStreaming = value;
      }
    }

    /// <summary>
    /// Starts information streaming in the background and returns true without waiting. Each device
    /// runs an Information reader, which has no time limit and ends only when
    /// StopStreamingInformation clears mRun. IsInformationStreaming gets one flag per device, set
    /// while that device streams.
    /// </summary>
    internal override async Task<bool> StreamInformation()
    {
      if (DatasourceState != EXCLUSIVE_STATE.NONE)
        throw new BaseUSBBusyException("Base is already scanning or streaming.");
      DatasourceState = EXCLUSIVE_STATE.INFORMATION;

      var outOfDateSensors = new Dictionary<string, (string sensorType, string firmwareVersion)>();

      var _ = Task.Run(() =>
      {
        ApiTrace.Message("Starting sensor status streaming \"Sensor Information Mode\"");
        IsInformationStreaming = new bool[BaseCount + TorrentCount + LiteCount];
        Parallel.For(0, BaseCount + TorrentCount + LiteCount,
          index =>
          {
            var flipBit = new bool[MAX_NUM_SENSORS];
            var samplingMode = new int[MAX_NUM_SENSORS];
            IsInformationStreaming[index] = true;
            TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[index].ForceSimulatedData, true, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, flipBit, flipBit, flipBit, samplingMode, ref mTrignoComms[index]);
            ReadTrignoFrames(null, outOfDateSensors, RunMode.Information, index).Wait();
            ApiTrace.Message("Sensor Information Stream Ended");
            TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[index].ForceSimulatedData, false, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, flipBit, flipBit, flipBit, samplingMode, ref mTrignoComms[index]);
            IsInformationStreaming[index] = false;

            if (mDeviceMemoryManager.MarkedForUpdate)
              mDeviceMemoryManager.UpdateDeviceMemory(mTrignoComms[index], null);
          });
      });

      // Only an unsafe exit flagged before this call triggers SafeRestartAsync here. The state is
      // set to NONE without waiting for the background readers.
      if (mDeviceMemoryManager.mUnsafeExitDetected)
        await SafeRestartAsync();

      DatasourceState = EXCLUSIVE_STATE.NONE;
      return true;
    }

    /// <summary>
    /// Clears mRun and spins until every device's flag in IsInformationStreaming is false, that is,
    /// until each reader has closed its device and restored its configuration.
    /// </summary>
    internal override async Task<bool> StopStreamingInformation()
    {
      await Task.Run(() =>
      {
        mRun = false;
        while (IsInformationStreaming.Any(item => item))
        {
        }
      });
      return true;
    }

    /// <summary>
    /// Resets the allocation grid and the list of bandwidths still offered, then places the sorted
    /// sensors one by one with AllocateSensor. With BASESTATION or CENTRO devices the grid has 4
    /// rows per device. A LITE-only setup has one row per dongle and adds the 18-value option list
    /// once per row. Every row has 8 columns, all -1 (free).
    /// </summary>
    public bool AllocateSensors(List<SensorTrignoRf> sortedComponents)
    {
      if (BaseCount > 0 || TorrentCount > 0)
      {
        SlotAllocations = new int[4 * (BaseCount + TorrentCount)][];
        AllocationBandwidthOptions = new List<int> { 8, 8, 8, 8, 4, 4, 4, 4, 4, 4, 4, 4, 3, 3, 3, 3, 3, 3, 3, 3, 2, 2, 2, 2, 2, 2, 2, 2, 2,
        2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
      }
      else
      {
        SlotAllocations = new int[LiteCount][];
        AllocationBandwidthOptions = new List<int>();
      }
      for (var i = 0; i < SlotAllocations.Length; i++)
      {
        SlotAllocations[i] = new[] { -1, -1, -1, -1, -1, -1, -1, -1 };
        if (BaseCount == 0 && TorrentCount == 0)
        {
          var MaskElements = new List<int> { 8, 6, 4, 4, 3, 3, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1 };

          AllocationBandwidthOptions.AddRange(MaskElements);
        }
      }

      mDeviceMemoryManager.mUnsafeExitDetected = false;

      // The first sensor that cannot be placed ends allocation. Its ID and those of all sensors
      // after it go to UnallocatedSensorSIDs, so five sensors failing at index 3 leave two IDs.
      // Sensors placed before it stay in SlotAllocations.
      for (var i = 0; i < sortedComponents.Count; i++)
      {
        var sensor = sortedComponents[i];

        if (!AllocateSensor(sensor))
        {
          UnallocatedSensorSIDs = new int[sortedComponents.Count - i];
          var unallocatedComps = "";
          for (var j = i; j < sortedComponents.Count; j++)
          {
            if (j != i)
              unallocatedComps += ", ";

            var id = sortedComponents[j].Properties.Sid;
            UnallocatedSensorSIDs[j - i] = id;

            unallocatedComps += id;
          }
          ApiTrace.Message("Invalid allocation. See AllocationBandwidthOptions list for options. {0} sensors were affected: {1}", sortedComponents.Count - i, unallocatedComps);
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Orders sensors by bandwidth as 8, 6, 3, 4, 2, 1, keeping list order within each group;
    /// AllocateSensors places them in this order. A sensor with any other bandwidth, such as 5 or
    /// 0, is left out of the result, so ConfigureComponents neither allocates nor validates it.
    /// </summary>
    internal List<SensorTrignoRf> SortComponents(List<SensorTrignoRf> sensorList)
    {
      var ret = new List<SensorTrignoRf>();
      foreach (var comp in sensorList)
      {
        if (comp.Configuration.Bandwidth == 8)
          ret.Add(comp);
      }
      foreach (var comp in sensorList)
      {
        if (comp.Configuration.Bandwidth == 6)
          ret.Add(comp);
      }
      foreach (var comp in sensorList)
      {
        if (comp.Configuration.Bandwidth == 3)
          ret.Add(comp);
      }
      foreach (var comp in sensorList)
      {
        if (comp.Configuration.Bandwidth == 4)
          ret.Add(comp);
      }
      foreach (var comp in sensorList)
      {
        if (comp.Configuration.Bandwidth == 2)
          ret.Add(comp);
      }
      foreach (var comp in sensorList)
      {
        if (comp.Configuration.Bandwidth == 1)
          ret.Add(comp);
      }
      return ret;
    }

    /// <summary>
    /// Places one sensor. It picks a start slot, gives the sensor that slot and every fourth slot
    /// after it up to its bandwidth, writes the sensor's ID into those grid cells, and strikes the
    /// matching entries from AllocationBandwidthOptions. Returns false only when no start slot is
    /// found. A bandwidth of 0 or less is treated as 1.
    /// </summary>
    public bool AllocateSensor(SensorTrignoRf component)
    {
      var bandwidth = component.Configuration.Bandwidth;

      if (bandwidth <= 0)
        bandwidth = 1;

      var currentSlot = component.Slots[0];
      var startSlot = -1;

      // With dynamic allocation, a bandwidth-1 sensor keeps its current slot if that cell is still
      // free; anything else takes the first free placement of its width. Without dynamic
      // allocation, the sensor stays in the placement containing its current slot, and that
      // placement's first slot is the start. In that case the cells are written without checking
      // whether they are free.
      if (PerformDynamicSlotAllocation)
      {
        if (bandwidth == 1 && SlotAllocations[currentSlot % 4][currentSlot / 4] == -1)
        {
          startSlot = currentSlot;
        }
        else
        {
          // Find the next open slot of the appropriate bandwidth
          startSlot = GetAvailableSlot(bandwidth);
        }
      }
      else
        startSlot = GetFirstSlotInSet(currentSlot, bandwidth);

      if (startSlot == -1) return false;

      // Slots step by 4, so start 2 with bandwidth 3 gives 2, 6, 10. Slots is replaced with a new
      // array, so callers holding the old array do not see the change.
      component.Slots = new int[bandwidth];
      for (var i = 0; i < bandwidth; i++)
      {
        var slotToUse = startSlot + (4 * i);
        SlotAllocations[slotToUse % 4][slotToUse / 4] = component.Properties.Sid;
        component.Slots[i] = startSlot + 4 * i;
      }

      // Without dynamic allocation, the sensor's own slot is moved to the front. For current slot
      // 6 in {2, 6, 10}, the loop stops at index 1 and the result is {6, 2, 10}.
      if (!PerformDynamicSlotAllocation && bandwidth > 1)
      {
        var iter = 0;
        foreach (var slot in component.Slots)
        {
          if (slot == currentSlot) break;
          if (iter != component.Slots.Length - 1)
            iter++;
        }

        component.Slots[iter] = component.Slots[0];
        component.Slots[0] = currentSlot;
      }

      // Widths 1 to 4 use row bandwidth - 1 of BandwidthEliminationArray, and wider ones use row
      // 4. Each listed value is removed once from the options, so bandwidth 3 removes three 1s,
      // two 2s, a 3 and a 4. A value no longer in the list is ignored.
      int bandwidthArrayIndex;
      if (bandwidth >= 5)
        bandwidthArrayIndex = 4;
      else
        bandwidthArrayIndex = bandwidth - 1;

      var eliminationArray = BandwidthEliminationArray[bandwidthArrayIndex];

      for (var i = 0; i < eliminationArray.Length; i++)
      {
        AllocationBandwidthOptions.Remove(eliminationArray[i]);
      }

      return true;
    }

    /// <summary>
    /// Returns the first slot of the width-bw placement that contains slot; slot 13 with width 2
    /// lies in {9, 13} and gives 9. Width 1, or a slot in no placement of that width, returns slot
    /// unchanged.
    /// </summary>
    internal int GetFirstSlotInSet(int slot, int bw)
    {
      if (bw > 1)
      {
        foreach (var set in mHwManager.GetSensorPlacements(bw))
        {
          if (set.Contains(slot))
            return set[0];
        }
      }
      else
      {
        return slot;
      }

      return slot;
    }

    /// <summary>
    /// Walks the placements of the given width in order and returns the first slot of the first one
    /// whose leading grid cell is still -1. Returns -1 when there is none.
    /// </summary>
    public int GetAvailableSlot(int bandwidth)
    {
      foreach (var set in mHwManager.GetSensorPlacements(bandwidth))
      {
        foreach (var currentSlot in set)
        {
          if (SlotAllocations[currentSlot % 4][currentSlot / 4] != -1) break;

          return set[0];
        }
      }
      return -1;
    }

    /// <summary>
    /// Sends m_NaturalFlatArray back to the devices so sensors return to their natural slots, then
    /// checks the result twice. First, the devices must report the same set of IDs (order and
    /// duplicates ignored) within five retries 50 ms apart. Second, up to five SensorAssignment
    /// scans must show sensors hearing their slots. Either check failing throws
    /// InvalidConfigurationException. Finally each component gets a single slot, taken from device
    /// memory or from its PairNumber.
    /// </summary>
    internal bool UnshuffleSensorSlots()
    {
      for (var id = 0; id < mTrignoComms.Length; id++)
      {
        var perBaseArray = new int[MAX_NUM_SENSORS];
        for (var i = 0; i < MAX_NUM_SENSORS; i++)
        {
          perBaseArray[i] = m_NaturalFlatArray[i + (id * MAX_NUM_SENSORS)];
        }

        var result = mTrignoComms[id].SendReassignmentPacket(perBaseArray);

        if (result == BaseComms.SEND_COMMAND_RESULT.BUSY)
        {
          ApiTrace.Message("Assignment failed as base is currently busy. Perhaps you are scanning?");
          return false;
        }

        if (result == BaseComms.SEND_COMMAND_RESULT.FAILURE)
        {
          ApiTrace.Message("Assignment failed due to unknown error.");
          return false;
        }
      }

      var outerRetry = 5;
      var AssignmentPacket = GetAssignmentPacket();

      while (!(new HashSet<int>(AssignmentPacket).SetEquals(m_NaturalFlatArray)) && outerRetry > 0)
      {
        ApiTrace.Message("invalid config: assignment packet != flat sensor array (try #{0})", 11 - outerRetry);
        outerRetry--;
        Task.Delay(50).Wait();
        AssignmentPacket = GetAssignmentPacket();
      }

      if (!(new HashSet<int>(AssignmentPacket).SetEquals(m_NaturalFlatArray)))
        throw new InvalidConfigurationException("GetAssignmentPacket failed.");

      outerRetry = 5;
      var val = false;
      var sw = new Stopwatch();
      sw.Start();
      while (!val && outerRetry > 0)
      {
        // SetSensorAssignments contains no await, so its blocking Parallel.For finishes before the
        // task it returns. Wait therefore returns only after the scan.
        Task.Factory.StartNew(SetSensorAssignments).Wait();
        val = validateSensorReassignment(m_NaturalFlatArray);
        outerRetry--;
      }

      if (!val)
        throw new InvalidConfigurationException("Set Sensor Assignments failed.");
      sw.Stop();
      ApiTrace.Message($"Sensor unshuffle took: {sw.ElapsedMilliseconds}ms");

      // Components get a one-slot array. With device memory on, it is the stored SlotNumber for
      // that device (WiredAnalogInputComponent excepted); otherwise it is PairNumber. The outer
      // loop repeats this per device, so the last device's stored slot is what remains.
      foreach (var comm in mTrignoComms)
      {
        foreach (var comp in Components)
        {
          if (DeviceMemoryEnable && !(comp is WiredAnalogInputComponent))
            comp.Slots = new int[] { ((mDeviceMemoryManager.MemoryComponentInformation[comm.GetHashCode()][comp.Properties.Sid]) as TrignoSensorMemoryEntry).SlotNumber };
          else
            comp.Slots = new int[] { comp.PairNumber };
        }
      }

      ApiTrace.Message("Sensor slot unshuffle complete, the initial slot array is restored:");
      mHwManager.PrintSlots(m_NaturalFlatArray);
      return true;
    }

    

    /// <summary>
    /// Looks up a sensor ID in device 0's memory entries and returns its stored pair number, or -1
    /// when the ID is absent.
    /// </summary>
    public int GetPairNumberFromFile(int sid)
    {
      foreach (var entry in mDeviceMemoryManager.RetrieveComponentInformation(mTrignoComms[0].GetHashCode()))
      {
        if (entry.SID == sid)
          return entry.PairNumber;
      }

      return -1;
    }

    /// <summary>
    /// Recovers after an unsafe exit or a mismatch with saved pair numbers. For each device it
    /// rebuilds a 32-entry slot layout, sends it with PerformSlotAssignment and clears the
    /// quarantine flags. It then deselects and removes every component and rescans. Returns true
    /// when some component's first slot still differs from its stored pair number afterwards, which
    /// callers treat as needing repair.
    /// </summary>
    internal async Task<bool> SafeRestartAsync(bool fileMismatch = false)
    {
      ApiTrace.Message("===> WARNING: Unsafe close of last run program detected. Running recovery sequence. <===");

      mDeviceMemoryManager.mUnsafeExitDetected = false;

      // Reassignment for all devices and components

      var deviceCount = 0;
      foreach (var comp in mTrignoComms)
      {
        var flat = new int[MAX_NUM_SENSORS];

        var slotAssignments = new bool[MAX_NUM_SENSORS];

        var ogAssignments = new List<int>();
        var dupes = new List<int>();
        // With fileMismatch, sensors known to this device's memory go to their stored pair number.
        // Otherwise a sensor whose first slot falls in this device's range, 32*d to 32*d + 31,
        // keeps it. A slot already taken sends the sensor to dupes: with two sensors on slot 3,
        // the first keeps 3 and the second is placed later.
        foreach (var device in Components)
        {
          if (fileMismatch && mDeviceMemoryManager.MemoryComponentInformation[comp.GetHashCode()].Keys.Contains(device.Properties.Sid))
          {
            var pNum = GetPairNumberFromFile(device.Properties.Sid);
            if (pNum != -1 && !(slotAssignments[pNum]))
            {
              flat[pNum] = device.Properties.Sid;
              slotAssignments[pNum] = true;
              ogAssignments.Add(pNum);
            }
            else
            {
              dupes.Add(device.Properties.Sid);
            }
          }
          else if (device.Slots[0] >= MAX_NUM_SENSORS * deviceCount && device.Slots[0] < MAX_NUM_SENSORS * (deviceCount + 1))
          {
            if (!(slotAssignments[device.Slots[0]]))
            {
              flat[device.Slots[0]] = device.Properties.Sid;
              slotAssignments[device.Slots[0]] = true;
              ogAssignments.Add(device.Slots[0]);
            }
            else
            {
              dupes.Add(device.Properties.Sid);
            }
          }
        }

        // Displaced sensors take the lowest free slot, such as slot 0 if nothing claimed it. When
        // all 32 slots are taken, they are left out.
        foreach (var sid in dupes) // Handle comp conflicts, per device, first get an index in the array
        {
          var candidateIndex = GetNextOpenSlot(slotAssignments);
          if (candidateIndex != -1)
          {
            flat[candidateIndex] = sid;
            slotAssignments[candidateIndex] = true;
          }
        }

        // Quarantined sensors from memory that are not yet placed return to their stored slot, or
        // are queued in dupes when that slot is taken.
        foreach (int sid in mDeviceMemoryManager.MemoryComponentInformation[comp.GetHashCode()].Keys)
        {
          if ((mDeviceMemoryManager.MemoryComponentInformation[comp.GetHashCode()][sid] as TrignoSensorMemoryEntry).QuarantineFlag && !flat.Contains(sid))
          {
            var cand = mDeviceMemoryManager.MemoryComponentInformation[comp.GetHashCode()][sid] as TrignoSensorMemoryEntry;
            if (!(slotAssignments[cand.SlotNumber]))
            {
              flat[cand.SlotNumber] = sid;
              slotAssignments[cand.SlotNumber] = true;
              ogAssignments.Add(cand.SlotNumber);
            }
            else
            {
              dupes.Add(sid);
            }
          }
        }

        // replace any remaining components that have an the same slot number
        foreach (var sid in dupes) // Handle comp conflicts, per device, first get an index in the array
        {
          var candidateIndex = GetNextOpenSlot(slotAssignments);
          if (candidateIndex != -1)
          {
            flat[candidateIndex] = sid;
            slotAssignments[candidateIndex] = true;
          }
        }

        PerformSlotAssignment(flat);
        mDeviceMemoryManager.ResetQuarantineFlags(comp);
        deviceCount++;
      }

      // Need to deselect all components and set up for comparison.
      foreach (var component in Components.Where(x => x.State == SelectionState.Allocated))
      {
        // Every component is deselected and then removed, so the rescan builds the list anew with
        // the slots just assigned.
        DeselectComponentAsync(component).Wait(); 
      }

      foreach (var component in Components)
      {
        RemoveTrignoComponent(component);
      }

      await Task.Run(() => ScanForComponentsInternal(false, true));

      var success = true;

      // Success means every rescanned component whose ID is in a device's memory sits on the pair
      // number stored in device 0's entries. The method returns the negation of that.
      foreach (var comm in mTrignoComms)
      {
        foreach (var comp in Components)
        {
          foreach (int sid in mDeviceMemoryManager.MemoryComponentInformation[comm.GetHashCode()].Keys)
          {
            if (comp.Properties.Sid == sid && comp.Slots[0] != GetPairNumberFromFile(sid))
            {
              success = false;
              break;
            }
          }
        }
      }

      ApiTrace.Message($"===> Recovery sequence complete. Sequence returned {success}. <===");

      return !success;
    }

    /// <summary>
    /// Returns the index of the first false entry, or -1 when every slot is taken.
    /// </summary>
    internal int GetNextOpenSlot(bool[] arrayToCheck)
    {
      for (var i = 0; i < arrayToCheck.Length; i++)
      {
        if (!arrayToCheck[i])
          return i;
      }
      return -1;
    }

    /// <summary>
    /// Runs a SensorAssignment reader on every device at once, each lasting up to
    /// SlotAllocationTime, to learn which slot each sensor now reports. The results land in
    /// m_internalSensorNumberVerification, which is cleared first so only this scan counts. Always
    /// returns true; validateSensorReassignment judges the outcome.
    /// </summary>
    public async Task<bool> SetSensorAssignments()
    {
      ApiTrace.Message("Beginning sensor assignment for components...");

      m_internalSensorNumberVerification.Clear();

      var outOfDateSensors = new Dictionary<string, (string sensorType, string firmwareVersion)>();
      
      Parallel.For(0, BaseCount + TorrentCount + LiteCount, index =>
      {
        var flipBit = new bool[MAX_NUM_SENSORS];
        var samplingMode = new int[MAX_NUM_SENSORS];
        TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[index].ForceSimulatedData, true, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, flipBit, flipBit, flipBit, samplingMode, ref mTrignoComms[index]);
        ReadTrignoFrames(null, outOfDateSensors, RunMode.SensorAssignment, index).Wait();
        TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[index].ForceSimulatedData, false, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, flipBit, flipBit, flipBit, samplingMode, ref mTrignoComms[index]);
      });

      return true;
    }

    /// <summary>
    /// Accepts only a TrignoDsConfig, because ConfigureDatasource and the run-mode trigger code
    /// cast DsConfig to that type.
    /// </summary>
    internal override void SetConfiguration(DataSourceConfig config)
    {
      if (config is TrignoDsConfig)
        DsConfig = config;
      else
        throw new PipelineException("Error, cannot assign a non-trign rf input config to this datasource...");
    }

    /// <summary>
    /// Copies LED brightness and the reduced transmit-power settings from the configuration into
    /// the fields later passed to SetDataGatheringConfiguration. SetConfiguration must have been
    /// called first.
    /// </summary>
    internal override void ConfigureDatasource()
    {
      if (DsConfig == null)
        throw new PipelineException("Error: No Input configuration has been set...");

      var dsConfig = DsConfig as TrignoDsConfig;

      ledBrightnessPercent = dsConfig!.LEDBrightness;
      var daq = dsConfig.DaqSet;
      m_baseLowPowerTransmissions = dsConfig.ReducedBaseTransmitPower;
      m_sensorLowPowerTransmissions = dsConfig.ReducedSensorTransmitPower;
    }

    /// <summary>
    /// Prepares a run. It decides whether slots must be reassigned, allocates selected sensors by
    /// bandwidth, sends and verifies any reassignment, registers each sensor's slots with
    /// TrignoHwManager, and pushes per-slot outputs and sample modes to every device. Allocated
    /// sensors are the ones streamed; Available ones are only quarantined. Throws on a busy state,
    /// an invalid configuration, a failed allocation or a failed device configuration.
    /// </summary>
    internal override void ConfigureComponents()
    {
      // The flags are reset before the state check, so an aborted call still clears the previous
      // allocation decision.
      _performDynamicSlotAllocation = false;
      _unselectedSensorsDetected = false;
      m_SlotBitfield = new byte[4];

      if (DatasourceState != EXCLUSIVE_STATE.NONE)
        throw new InvalidConfigurationException("Base is currently active scanning or streaming. Configuration aborted.");

      var timer = new Stopwatch();
      timer.Start();

      var flip = new bool[MAX_NUM_SENSORS];
      var bit0Flags = new bool[MAX_NUM_SENSORS];
      var bit1Flags = new bool[MAX_NUM_SENSORS];
      var bit2Flags = new bool[MAX_NUM_SENSORS];
      var modeFlag = new int[MAX_NUM_SENSORS];

      for (var i = 0; i < MAX_NUM_SENSORS; i++)
        modeFlag[i] = 0;

      var sensorsSortedByBandwidth = SortComponents(Components.Where(x => x.State == SelectionState.Allocated).ToList());

      var quarantineComponents = SortComponents(Components.Where(x => x.State == SelectionState.Available).ToList());

      ApiTrace.Message("Initial slot configuration: ");
      mHwManager.PrintSlots(m_NaturalFlatArray);

      // Dynamic allocation is used only when the selected sensors' slot groups overlap and their
      // total slots fit in mNumSensors.
      if (ShuffleNeeded(sensorsSortedByBandwidth))
      {
        _performDynamicSlotAllocation = CanStream(sensorsSortedByBandwidth);
        ApiTrace.Message("Dynamic slot allocation necessary.");
      }
      else
        _performDynamicSlotAllocation = false;

      // Any present but unselected sensor calls for a quarantine layout, which is applied only
      // when dynamic allocation is off.
      if (quarantineComponents.Count > 0)
      {
        _unselectedSensorsDetected = true;
        ApiTrace.Message("Unselected sensors require an rf quarantine for optimal RF performance.");
      }

      foreach (var comp in sensorsSortedByBandwidth)
      {
        if (comp.Configuration == null)
          throw new ComponentException("Error: No/Incorrect configuration applied to Trigno RF sensor.");
        if (comp.Configuration.SampleMode == -1)
          throw new ComponentException("Error: Incorrect configuration applied to Trigno RF sensor.");
      }

      foreach (var comp in Components)
      {
        UpdateMemoryComponentInfo(comp.Properties.Sid);
      }

      // Device memory is written with the quarantine list before allocation changes any slots.
      foreach (var comm in mTrignoComms)
      {
        mDeviceMemoryManager.UpdateDeviceMemory(comm, quarantineComponents);
      }

      if (!AllocateSensors(sensorsSortedByBandwidth))
        throw new InvalidConfigurationException("Configuration could not be loaded.");
      // The bitrate is chosen from the grid AllocateSensors just filled, so this call must follow
      // it.
      CheckIfDoubleTimeIsNecessary();

      // When a reassignment is needed, the layout from GetFlatSensorAssignmentArray is sent and
      // verified. PerformSlotAssignment throws rather than returning on failure.
      if (SlotAssignmentNecessary)
      {
        _expectedSensorAllocationCount = sensorsSortedByBandwidth.Count();
        var flatSensorAssignmentArray = GetFlatSensorAssignmentArray();
        PerformSlotAssignment(flatSensorAssignmentArray);
      }

      timer.Stop();

      var hwtimer = new Stopwatch();
      hwtimer.Start();
      // Clears every slot of the 32-entry HardwareSensors, the only slots ClearConfiguration can
      // look up.
      for (var i = 0; i < MAX_NUM_SENSORS; i++)
        mHwManager.ClearConfiguration(i);
      // Per-slot arrays are indexed by the first slot modulo 32, so sensors on different devices
      // with the same local slot share an entry. AddConfiguration fails when a slot group overlaps
      // one already registered. Each slot sets its bit in m_SlotBitfield; slot 13 goes to byte 1,
      // bit 5.
      foreach (var comp in sensorsSortedByBandwidth)
      {
        var pos = comp.Slots[0];
        var hwPos = pos % MAX_NUM_SENSORS;
        bit0Flags[hwPos] = comp.Configuration.DigitalOutput0;
        bit1Flags[hwPos] = comp.Configuration.DigitalOutput1;
        bit2Flags[hwPos] = comp.Configuration.DigitalOutput2;
        flip[hwPos] = comp.Configuration.AnalogPowerControl;
        modeFlag[hwPos] = comp.Configuration.SampleMode;

        if (!mHwManager.AddConfiguration(comp.Id, pos
          , comp.Configuration.Attributes["Packets_per_Frame"]
          , comp.Configuration.Attributes["Data_Size"]))
          throw new PipelineException("Error, cannot configure overlapping bandwidths...");

        foreach (var slot in comp.Slots)
          m_SlotBitfield[slot / 8] |= (byte)(1 << (slot % 8));
      }

      UpdateSystemStateLocalStorage();

      // A LITE-only setup passes false where bases and Centros pass m_rfBitrateControl; both send
      // the same flag arrays and LED brightness.
      for (var y = 0; y < mTrignoComms.Length; y++)
      {
        bool ch;
        if (BaseCount == 0 && TorrentCount == 0)
          ch = TrignoUtils.SetDataGatheringConfiguration(false, true, mTrignoComms[y].ForceSimulatedData, false, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flip, bit0Flags, bit1Flags, bit2Flags, modeFlag, ref mTrignoComms[y], ledBrightnessPercent);
        else
          ch = TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[y].ForceSimulatedData, false, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flip, bit0Flags, bit1Flags, bit2Flags, modeFlag, ref mTrignoComms[y], ledBrightnessPercent);

        if (!ch)
          throw new PipelineException("Failed to configure components...");
      }

      hwtimer.Stop();
    }

    /// <summary>
    /// Selects the higher RF bitrate when any grid cell in columns 4 to 7 is occupied, that is, any
    /// slot from 16 up. Slot 17 sits at row 1, column 4 and switches it on. The result is stored in
    /// m_rfBitrateControl, which later base and Centro configuration calls pass.
    /// </summary>
    internal void CheckIfDoubleTimeIsNecessary()
    {
      var doubleTimeNecessary = false;

      for (var i = 0; i < SlotAllocations.Length; i++)
      {
        for (var j = 4; j < SlotAllocations[i].Length; j++)
        {
          if (SlotAllocations[i][j] != -1)
            doubleTimeNecessary = true;
        }
      }

      if (doubleTimeNecessary)
        ApiTrace.Message("RF bitrate set to 2Mbps");
      else
        ApiTrace.Message("RF bitrate set to 1Mbps");

      m_rfBitrateControl = doubleTimeNecessary;
    }

    /// <summary>
    /// Sends a layout and verifies it the same two ways UnshuffleSensorSlots does. The devices'
    /// reported IDs must equal the layout as a set within five retries 50 ms apart. Then up to five
    /// SensorAssignment scans must show every allocated sensor hearing its slot. Failure at any
    /// stage throws InvalidConfigurationException; success logs the layout.
    /// </summary>
    internal void PerformSlotAssignment(int[] assignmentArray)
    {
      if (!SendAssignmentPacket(assignmentArray))
        throw new InvalidConfigurationException("invalid config: failed to send assignment packet");

      var retry = 5;
      var AssignmentPacket = GetAssignmentPacket();
      // The set comparison ignores order and repeats, so {5, 7, 0, 0} matches {7, 5, 0}.
      while (!(new HashSet<int>(AssignmentPacket).SetEquals(assignmentArray)) && retry > 0)
      {
        ApiTrace.Message("invalid config: assignment packet != flat sensor array (try #{0})", 11 - retry);
        retry--;
        Task.Delay(50).Wait();
        AssignmentPacket = GetAssignmentPacket();
      }

      if (!(new HashSet<int>(AssignmentPacket).SetEquals(assignmentArray)))
        throw new InvalidConfigurationException("GetAssignmentPacket failed.");

      retry = 5;

      var val = false;
      var sw = new Stopwatch();
      sw.Start();
      while (!val && retry > 0)
      {
        Task.Factory.StartNew(SetSensorAssignments).Wait();
        val = validateSensorReassignment(assignmentArray);
        retry--;
      }

      if (!val)
        throw new InvalidConfigurationException("Set Sensor Assignments failed.");
      sw.Stop();
      ApiTrace.Message($"Sensor Allocation took: {sw.ElapsedMilliseconds}ms");

      ApiTrace.Message("Reassigned slot configuration: ");
      mHwManager.PrintSlots(assignmentArray);
    }

    /// <summary>
    /// Returns true when both the sensor count and their total slot count fit in mNumSensors. With
    /// one base (32), ten sensors of four slots each need 40 and fail. Slot counts come from each
    /// sensor's current Slots, not its configured bandwidth.
    /// </summary>
    internal bool CanStream(List<SensorTrignoRf> comps)
    {
      var compCount = 0;
      var bwCount = 0;
      foreach (var comp in comps)
      {
        compCount++;
        bwCount += comp.Slots.Count();
      }
      if (compCount > mNumSensors || bwCount > mNumSensors)
        return false;

      return true;
    }

    /// <summary>
    /// Reports whether the selected sensors' slot groups overlap. A sensor wider than 1 claims the
    /// whole placement containing its first slot, and any slot claimed twice means a shuffle is
    /// needed. For example, a width-2 sensor on slot 0 claims {0, 4} and collides with a width-1
    /// sensor on slot 4. When the claimed slots number more than mNumSensors, the answer is false
    /// instead. Slots must be below 32 to index checkedSlot.
    /// </summary>
    internal bool ShuffleNeeded(List<SensorTrignoRf> comps)
    {
      var retVal = false;
      var usedSlots = new List<int>();
      var checkedSlot = new bool[MAX_NUM_SENSORS];
      foreach (var comp in comps)
      {
        var bw = comp.Configuration.Bandwidth;
        var pair = comp.Slots[0];
        int[] slots = null;
        if (bw > 1)
        {
          foreach (var y in mHwManager.GetSensorPlacements(bw))
            foreach (var x in y)
              if (x == pair)
              {
                slots = y;
              }
          foreach (var x in slots)
          {
            if (usedSlots.Contains(x))
              retVal = true;
            usedSlots.Add(x);
          }
        }
        else
        {
          usedSlots.Add(pair);
        }
      }

      foreach (var slot in usedSlots)
      {
        if (checkedSlot[slot])
          retVal = true;
        else
          checkedSlot[slot] = true;
      }

      if (usedSlots.Count() > mNumSensors)
        retVal = false;

      return retVal;
    }
    /// <summary>
    /// Checks the last SensorAssignment scan. For each sensor ID heard, the layout entry at the
    /// slot it reported must be that ID; ID 66051 heard on slot 5 needs comparisonArray[5] ==
    /// 66051. A mismatch fails only for Allocated sensors, so unselected sensors may sit anywhere.
    /// Each read of Components rebuilds its sorted list.
    /// </summary>
    internal bool validateSensorReassignment(int[] comparisonArray)
    {
      foreach (var innerKey in m_internalSensorNumberVerification.Keys)
      {
        var foundComp = Components[0];

        foreach (var x in Components)
        {
          if (x.Properties.Sid == innerKey)
            foundComp = x;
        }

        if (innerKey != comparisonArray[m_internalSensorNumberVerification[innerKey]] && foundComp.State == SelectionState.Allocated)
        {
          ApiTrace.Message("ERROR in shuffling, had to reassign the sensors' assignments.\nSID {0} did not hear the correct slot. Currently in slot {1}.", innerKey, m_internalSensorNumberVerification[innerKey]);
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Undoes ConfigureComponents. It frees hardware slot registrations (FLEXI and AIM types
    /// excepted), refreshes memory entries, and restores the natural layout when a reassignment had
    /// been sent. SlotAssignmentNecessary is read before the allocation flags are cleared, since
    /// clearing them makes it false.
    /// </summary>
    internal override void UnconfigureComponents()
    {
      if (mHwManager == null)
        return;

      foreach (var comp in Components)
      {
        if (comp.Properties.Type != TrignoSensorType.FLEXI && comp.Properties.Type != TrignoSensorType.AIM)
          mHwManager.ClearConfiguration(comp.Slots[0]);
        UpdateMemoryComponentInfo(comp.Properties.Sid);
      }

      if (SlotAssignmentNecessary)
        UnshuffleSensorSlots();

      _performDynamicSlotAllocation = false;
      _unselectedSensorsDetected = false;

      UpdateSystemStateLocalStorage();
    }

    /// <summary>
    /// Builds the component subclass for a reported sensor type under a Guid derived from ID and
    /// type; unknown types get a plain SensorTrignoRf. It then restores the component's saved
    /// settings from this device's memory, or records it as new. Memory entries are updated in
    /// place: the saved slot is replaced by the one just heard, and a sticker number given by
    /// pairing overwrites the stored one.
    /// </summary>
    internal SensorTrignoRf CreateComponent(BaseComms comm, int type, int id, string fw, int slotNumber, int stickerNumber = -1)
    {
      SensorTrignoRf comp;
      var guid = CreateSensorGUID(id, type);
      switch (type)
      {
        case TrignoSensorType.STANDARD_LEGACY:
          comp = new SensorStandardLegacy(guid, "Generic Sensor");
          break;
        case TrignoSensorType.SPRING_CONTACT_LEGACY:
          comp = new SensorSpringContactLegacy(guid);
          break;
        case TrignoSensorType.SNAP_LEAD_LEGACY:
          comp = new SensorSnapLeadLegacy(guid);
          break;
        case TrignoSensorType.BAR_LEGACY:
          comp = new SensorStandardLegacy(guid, "Trigno Standard Legacy Sensor");
          break;
        case TrignoSensorType.FSR_LEGACY:
          comp = new SensorFSRLegacy(guid);
          break;
        case TrignoSensorType.EKG_LEGACY:
          comp = new SensorEKGLegacy(guid);
          break;
        case TrignoSensorType.LOAD_CELL_LEGACY:
          comp = new SensorLoadCellLegacy(guid);
          break;
        case TrignoSensorType.GONIOMETER_LEGACY:
          comp = new SensorGoniometerLegacy(guid);
          break;
        case TrignoSensorType.MINI_LEGACY:
          comp = new SensorMiniLegacy(guid);
          break;
        case TrignoSensorType.ANALOG_INPUT_LEGACY:
          comp = new SensorAnalogInputLegacy(guid);
          break;
        case TrignoSensorType.LEGACY_IM:
          comp = new SensorImLegacy(guid);
          break;
        case TrignoSensorType.DR_LEGACY:
          comp = new SensorDRLegacy(guid);
          break;
        case TrignoSensorType.TRIG_LEGACY:
          comp = new SensorTriggerLegacy(guid);
          break;
        case TrignoSensorType.STANDARD:
          comp = new SensorTrignoAvanti(guid);
          break;
        case TrignoSensorType.TEMPERATURE:
          comp = new SensorTrignoTemperature(guid);
          break;
        case TrignoSensorType.QUATTRO:
          comp = new SensorTrignoQuattro(guid);
          break;
        case TrignoSensorType.GALILEO:
          comp = new SensorTrignoGalileo(guid);
          break;
        case TrignoSensorType.SNAP_LEAD:
          comp = new SensorTrignoAvantiSnapLead(guid);
          break;
        case TrignoSensorType.SPRING_CONTACT:
          comp = new SensorTrignoAvantiSpringContact(guid);
          break;
        case TrignoSensorType.FSR:
          comp = new SensorTrignoAvantiFSRAdapter(guid);
          break;
        case TrignoSensorType.EKG:
          comp = new SensorTrignoAvantiEKG(guid);
          break;
        case TrignoSensorType.LOAD_CELL:
          comp = new SensorTrignoAvantiLoadCellAdapter(guid);
          break;
        case TrignoSensorType.GONIOMETER:
          comp = new SensorTrignoAvantiGoniometer(guid);
          break;
        case TrignoSensorType.MINI:
          comp = new SensorTrignoAvantiMiniHead(guid);
          break;
        case TrignoSensorType.ANALOG_INPUT:
          comp = new SensorTrignoAvantiAnalogInputAdapter(guid);
          break;
        case TrignoSensorType.TRIGGER:
          comp = new SensorTrignoAvantiTriggerAdapter(guid);
          break;
        case TrignoSensorType.AVANTI_DOUBLE_MINI:
          comp = new SensorAvantiDoubleMini(guid);
          break;
        case TrignoSensorType.AVANTI_DOUBLE_SNAP:
          comp = new SensorTrignoAvantiDoubleSnap(guid);
          break;
        case TrignoSensorType.MAIZE:
          comp = new SensorTrignoMaize(guid);
          break;
        case (int)TrignoSensorType.LONG_RANGE:
          comp = new SensorType30(guid);
          break;
        case (int)TrignoSensorType.BEND:
          comp = new SensorTrignoBend(guid);
          break;
        default:
          comp = new SensorTrignoRf(guid, "Avanti Sensor", -1);
          break;
      }

      var recordNewComponent = false;

      var hashCode = comm.GetHashCode();
      // With device memory on and an entry for this ID, the selection, sample mode and outputs,
      // name and channel names are restored. Channel names are copied only up to the shorter of
      // the two lists.
      if (DeviceMemoryEnable && mDeviceMemoryManager.MemoryComponentInformation[hashCode].ContainsKey(id))
      {
        var entry = mDeviceMemoryManager.MemoryComponentInformation[hashCode][id] as TrignoSensorMemoryEntry;
        entry.SlotNumber = slotNumber;
        comp.Slots[0] = slotNumber;
        comp.IsSelected = entry.IsSelected;
        if(stickerNumber > -1)
        {
          comp.PairNumber = stickerNumber;
          entry.StickerNumber = comp.PairNumber;
        }
        else
        {
          comp.PairNumber = entry.StickerNumber;
        }
        comp.SelectSampleMode(entry.Mode, entry.DIO_0, entry.DIO_1);

        if (!string.IsNullOrEmpty(entry.Name))
          comp.FriendlyName = entry.Name;

        for (int i = 0; i < comp.Chans.Count() && i < (entry.ChannelNames?.Count() ?? 0); i++)
          comp.Chans[i].Name = entry.ChannelNames[i];
      }
      else
      {
        comp.Slots[0] = slotNumber;
        comp.PairNumber = stickerNumber;
        recordNewComponent = true;
      }

      // A component with no valid pair number falls back to its slot. A new sensor heard on slot 7
      // without a sticker number gets PairNumber 7, which also decides its place in the Components
      // order.
      if (comp.PairNumber == -1 || comp.PairNumber == (int)BaseComms.InvalidStickerNumber.UNINIALIZED)
      {
        comp.PairNumber = slotNumber;
      }
      ApiTrace.Message("sensor with sticker number {0} was picked up in scan and is on slot {1}", comp.PairNumber, comp.Slots[0]);

      var prop = comp.Properties;
      if (prop == null)
        throw new ComponentException("Error, Component has no properties set up.");

      prop.mFw = fw;
      prop.mType = type;
      prop.mSid = id;
      prop.mStickerNumber = comp.PairNumber;

      // NewSensor is called after the properties are filled in, so the component it receives
      // already carries its ID, type, firmware and sticker number.
      if (recordNewComponent)
      {
        mDeviceMemoryManager.NewSensor(comp, comm);
      }

      return comp;
    }

    /// <summary>
    /// Makes a stable Guid from the sensor ID and type. The ID fills the first 32-bit field, the
    /// type's two 16-bit halves fill the next two fields (low half first on little-endian
    /// platforms), and the last eight bytes are zero. ID 66051 with type 17 gives fields 66051, 17,
    /// 0, so rescanning the same sensor always yields the same key.
    /// </summary>
    public Guid CreateSensorGUID(int sid, int type)
    {
      var typeBytes = BitConverter.GetBytes(type);
      var short1 = BitConverter.ToInt16(typeBytes, 0);
      var short2 = BitConverter.ToInt16(typeBytes, 2);
      return new Guid(sid, short1, short2, new byte[8]);
    }

    /// <summary>
    /// Selecting an Invalid component replaces it with a plain SensorTrignoRf under the same Id;
    /// the add runs only if the removal succeeded. An Available component becomes Allocated. An
    /// already Allocated one is logged and still reports success. Any other state throws.
    /// </summary>
    internal async override Task<bool> EnableSelectedComponent(Component component)
    {
      if (component.State == SelectionState.Invalid)
        return RemovePhysicalComponent(component) && AddPhysicalComponent(new SensorTrignoRf(component.Id, "", -1));
      else if (component.State == SelectionState.Available)
      {
        component.State = SelectionState.Allocated;
        return true;
      }
      else if (component.State == SelectionState.Allocated)
      {
        ApiTrace.Message("Error, component is already selected");
        return true;
      }

      throw new ComponentException("Error, could not select component.");
    }

    /// <summary>
    /// Moves Allocated to Available. An Available component is logged and counts as success, while
    /// Invalid or any other state returns false.
    /// </summary>
    internal async override Task<bool> DisableSelectedComponent(Component component)
    {
      if (component.State == SelectionState.Allocated)
      {
        component.State = SelectionState.Available;
        return true;
      }
      else if (component.State == SelectionState.Available)
      {
        ApiTrace.Message("Error, component is already deselected");
        return true;
      }
      if (component.State == SelectionState.Invalid)
        ApiTrace.Message("Error, cannot disable an invalid component");
      return false;
    }

    /// <summary>
    /// Cancels a pending pair request on device 0 only: it sends an abort and expects the next
    /// frame to be PAIR_SENSOR_ABORT_ACK. Each failure path clears mRun, flushes and closes the
    /// device, and returns false.
    /// </summary>
    public override bool CancelledPairingCleanup()
    {
      var mBaseIndex = 0;

      mTrignoComms[mBaseIndex].Open();

      if (!mTrignoComms[mBaseIndex].Abort())
      {
        ApiTrace.Message("Failed to send abort request ,Error");
        mRun = false;
        mTrignoComms[mBaseIndex].Flush();
        mTrignoComms[mBaseIndex].Close();
        return false;
      }

      var buf = new byte[128];

      var result = mTrignoComms[mBaseIndex].ReadFrame(out PACKET_TYPE type, out var count, buf, false, false, false);
      if (result != BaseComms.READ_FRAME_RESULT.SUCCESS)
      {
        ApiTrace.Message("No abort request reply received! ,Error");
        mRun = false;
        mTrignoComms[mBaseIndex].Flush();
        mTrignoComms[mBaseIndex].Close();
        return false;
      }

      if (type != PACKET_TYPE.PAIR_SENSOR_ABORT_ACK)
      {
        ApiTrace.Message("Abort request reply not received ,Error");
        mRun = false;
        mTrignoComms[mBaseIndex].Flush();
        mTrignoComms[mBaseIndex].Close();
        return false;
      }

      mTrignoComms[mBaseIndex].Flush();
      mTrignoComms[mBaseIndex].Close();
      return true;
    }

    /// <summary>
    /// Pairs one new sensor. It picks a free slot and sends a pair request to the device that owns
    /// it. It then waits up to two minutes for a SENSOR_PAIRED_RESPONSE for that slot, and creates
    /// and saves the component when one arrives. On timeout or cancellation it sends an abort and
    /// returns false, even when the abort succeeds. With RequestToScanManually false, a short
    /// MonitorSingle scan of that device follows a successful pairing.
    /// </summary>
    internal async Task<bool> PairSensor(int pairNumber, CancellationToken cancellationToken, int SensorType = -1, bool RequestToScanManually = true)
    {
      var stype = -1;
      var id = -1;
      var firmware = "";
      var buf = new byte[128];
      var stickerNumber = pairNumber;

      int slotNumber;
      // && binds tighter than ||, so pairing proceeds when any CENTRO exists, or a base has fewer
      // than 32 components, or a LITE has fewer than 4.
      if (TorrentCount > 0 || BaseCount > 0 && Components.Count < MAX_NUM_SENSORS || LiteCount > 0 && Components.Count < 4)
        slotNumber = SmartGetNextSlot(SensorType);
      else
        throw new InvalidConfigurationException("No available slots remaining.");
        
      // The flat slot is split into a device index and a local slot. 37 gives device 1 and slot 5;
      // 32 gives device 1 and, since the remainder 0 is replaced, slot 32.
      var baseNum = (int)Math.Floor(slotNumber / (float)MAX_NUM_SENSORS);
      if (baseNum > 0)
      {
        slotNumber %= MAX_NUM_SENSORS;
        if (slotNumber == 0)
          slotNumber = MAX_NUM_SENSORS * baseNum;
      }

      mTrignoComms[baseNum].Open();

      if (!mTrignoComms[baseNum].PairRequest(slotNumber))
      {
        ApiTrace.Message("Failed to send pair request, Error");
        mRun = false;
        mTrignoComms[baseNum].Flush();
        mTrignoComms[baseNum].Close();
        return false;
      }

      var result = mTrignoComms[baseNum].ReadFrame(out PACKET_TYPE type, out var count, buf, false, false, false);
      if (result != BaseComms.READ_FRAME_RESULT.SUCCESS)
      {
        ApiTrace.Message("No pair request reply received!, Error");
        mRun = false;
        mTrignoComms[baseNum].Flush();
        mTrignoComms[baseNum].Close();
        return false;
      }

      if (type != PACKET_TYPE.PAIR_SENSOR_ACK)
      {
        ApiTrace.Message("Pair request reply not received, Error");
        mRun = false;
        mTrignoComms[baseNum].Flush();
        mTrignoComms[baseNum].Close();
        return false;
      }

      var timer = new Stopwatch();
      timer.Start();

      if (await Task.Run(() =>
          {
            ApiTrace.Message("Pair requested...");

            while (timer.ElapsedMilliseconds <= 120000)
            {
              if (cancellationToken.IsCancellationRequested) break;

              result = mTrignoComms[baseNum].ReadFrame(out type, out count, buf, false, true, true);
              // Only a response naming the requested slot counts; other frames are ignored until
              // the time limit. The ID is bytes 1 to 3 big-endian, the firmware is bytes 4 and 5
              // as "a-b", and the type is byte 6.
              if (result == BaseComms.READ_FRAME_RESULT.SUCCESS && type == PACKET_TYPE.SENSOR_PAIRED_RESPONSE && buf[0] == slotNumber)
              {
                slotNumber = buf[0];
                id = buf[1];
                id <<= 8; id += buf[2];
                id <<= 8; id += buf[3];

                firmware = Convert.ToInt32(buf[4]) + "-" + Convert.ToInt32(buf[5]);
                stype = buf[6];

                if(mRun)
                {
                  mRun = false;
                  mTrignoComms[baseNum].Stop();
                }

                mTrignoComms[baseNum].Close();

                // The ID is removed from any other of the first 32 entries and written at the
                // slot's index before the component is created.
                CheckFlatArray(id);
                m_NaturalFlatArray[slotNumber] = id;

                var comp = CreateComponent(mTrignoComms[baseNum], stype, id, firmware, slotNumber, stickerNumber);
                AddPhysicalComponent(comp);
                ApiTrace.Message($"Paired sensor stickerNumber {stickerNumber} with firmware {firmware} (SID-{id:0000}) type {stype:00}");
                UpdateMemoryComponentInfo(comp.Properties.Sid); // Updates memory component for memory copy
                UpdateSystemStateLocalStorage(); // Update system storage
                var flipBit = new bool[MAX_NUM_SENSORS];
                var samplingMode = new int[MAX_NUM_SENSORS];
                // The follow-up scan uses the post-pair scan time through PostPairMonitor, which
                // is reset afterwards.
                if (!RequestToScanManually)
                {
                  TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[baseNum].ForceSimulatedData, true, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, flipBit, flipBit, flipBit, samplingMode, ref mTrignoComms[baseNum]);
                  PostPairMonitor = true;
                  ReadTrignoFrames(null, new Dictionary<string, (string deviceType, string firmwareVersion)>(), RunMode.MonitorSingle, baseNum).Wait();
                  TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, true, mTrignoComms[baseNum].ForceSimulatedData, false, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, flipBit, flipBit, flipBit, samplingMode, ref mTrignoComms[baseNum]);
                  if (mDeviceMemoryManager.MarkedForUpdate)
                    mDeviceMemoryManager.UpdateDeviceMemory(mTrignoComms[baseNum], null);
                  PostPairMonitor = false;
                }

                return true;
              }
            }

            return false;
          }))
      { return true; }

      if (!mTrignoComms[baseNum].Abort())
      {
        ApiTrace.Message("Failed to send abort request ,Error");
        mRun = false;
        mTrignoComms[baseNum].Flush();
        mTrignoComms[baseNum].Close();
        return false;
      }

      result = mTrignoComms[baseNum].ReadFrame(out type, out count, buf, false, false, false);
      if (result != BaseComms.READ_FRAME_RESULT.SUCCESS)
      {
        ApiTrace.Message("No abort request reply received! ,Error");
        mRun = false;
        mTrignoComms[baseNum].Flush();
        mTrignoComms[baseNum].Close();
        return false;
      }

      if (type != PACKET_TYPE.PAIR_SENSOR_ABORT_ACK)
      {
        ApiTrace.Message("Abort request reply not received ,Error");
        mRun = false;
        mTrignoComms[baseNum].Flush();
        mTrignoComms[baseNum].Close();
        return false;
      }

      mTrignoComms[baseNum].Flush();
      mTrignoComms[baseNum].Close();
      return false;
    }

    /// <summary>
    /// For a LITE-only setup, a slot is valid only when slot - (LiteCount - 1) is a multiple of 4.
    /// One dongle allows 0, 4, 8, …; two dongles allow 1, 5, 9, …. Any slot that is already a
    /// component's first slot is invalid.
    /// </summary>
    internal bool ValidSlot(int slotToCheck)
    {
      if (BaseCount == 0 && TorrentCount == 0 && (slotToCheck - (LiteCount - 1)) % 4 != 0)
        return false;

      foreach (var comp in Components)
      {
        if (comp.Slots[0] == slotToCheck)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Slots up to 15 always report full. A slot above 15 reports not full while there are fewer
    /// than 16 components with a base or CENTRO present, or fewer than 4 on a LITE-only setup.
    /// </summary>
    internal bool SingleTimeSlotsFull(int slotToCheck)
    {
      if (slotToCheck > 15)
      {
        if (BaseCount > 0 || TorrentCount > 0)
        {
          if (Components.Count < 16)
            return false;
        }
        else if (Components.Count < 4)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Reserves pairing slots for one existing sensor, trying its bandwidth and then each smaller
    /// width its type allows. A width is usable only when a placement starts exactly at the
    /// sensor's first slot. On overlap, other sensors whose reservation covers the wanted first
    /// slot are shrunk one allowed width at a time. If the wanted slots are then free, the sensor's
    /// old reservation is swapped for the new one. When no width fits, only an error is logged.
    /// </summary>
    internal void ReserveSensorBandwidthSlots(SensorTrignoRf sensor, int BW = -1)
    {
      var bandwidth = BW == -1 ? sensor.Configuration.Bandwidth : BW;
      var sensorType = sensor.Properties.Type;
      var firstSlot = sensor.Slots[0];
      var bandwidthIndex = mHwManager.TypeToBW[sensorType].IndexOf(bandwidth);
      if (bandwidthIndex == -1)
        ApiTrace.Message($"Error finding the slots for sensor type {sensorType} and bandwidth {bandwidth}!");

      for (var i = bandwidthIndex; i < mHwManager.TypeToBW[sensorType].Count; i++)
      {
        var tempSlots = mHwManager.GetSensorSlotsTemp(firstSlot, mHwManager.TypeToBW[sensorType][i]);
        if (tempSlots.Count() != mHwManager.TypeToBW[sensorType][i])
          continue;

        if (mHwManager.SlotReservedForPair.Any(value => tempSlots.Contains(value)))
        {
          // Shrink other sensors that overlap the wanted slots
          foreach (var other in GetPhysicalComponents())
          {
            // A sensor being shrunk gives up its reserved slots and re-reserves the placement of
            // its next smaller width at the same first slot. A width-4 QUATTRO at slot 0 drops {0,
            // 4, 8, 12} for {0, 4}.
            while (!ReferenceEquals(other, sensor) && mHwManager.SlotRangeForPair.ContainsKey(other.Id) &&
                   mHwManager.GetSensorSlotsTemp(other.Slots[0], mHwManager.SlotRangeForPair[other.Id]).Contains(tempSlots[0]))
            {
              var otherSlots = mHwManager.GetSensorSlotsTemp(other.Slots[0], mHwManager.SlotRangeForPair[other.Id]);
              var otherIndex = mHwManager.TypeToBW[other.Properties.Type].IndexOf(otherSlots.Count);
              foreach (var slot in otherSlots)
                mHwManager.SlotReservedForPair.Remove(slot);

              var reducedBandwidth = mHwManager.TypeToBW[other.Properties.Type][otherIndex + 1];
              otherSlots = mHwManager.GetSensorSlotsTemp(other.Slots[0], reducedBandwidth);
              mHwManager.SlotRangeForPair[other.Id] = otherSlots.Count();
              mHwManager.SlotReservedForPair.AddRange(otherSlots);
            }
          }
        }

        if (!mHwManager.SlotReservedForPair.Any(value => tempSlots.Contains(value)))
        {
          if (mHwManager.SlotRangeForPair.ContainsKey(sensor.Id) && mHwManager.SlotRangeForPair[sensor.Id] != mHwManager.TypeToBW[sensorType][i])
          {
            foreach (var slot in mHwManager.GetSensorSlotsTemp(firstSlot, mHwManager.SlotRangeForPair[sensor.Id]))
              mHwManager.SlotReservedForPair.Remove(slot);
          }

          mHwManager.SlotRangeForPair[sensor.Id] = tempSlots.Count();
          mHwManager.SlotReservedForPair.AddRange(tempSlots);
          return;
        }
      }

      ApiTrace.Message($"Error reserving slots for sensor {sensor.FriendlyName} - {sensor.Properties.Sid}");
    }

    /// <summary>
    /// Frees room by stepping every reservation wider than one slot down to its type's next smaller
    /// width, widest reservations first. The order is fixed before any change, because
    /// OrderByDescending reads all entries when enumeration starts.
    /// </summary>
    internal void ReduceReservedSensorBandwidthSlots()
    {
      foreach (var reservation in mHwManager.SlotRangeForPair.OrderByDescending(entry => entry.Value))
      {
        if (reservation.Value == 1)
          continue;

        var sensor = (SensorTrignoRf)ComponentRegistry[reservation.Key];
        foreach (var slot in mHwManager.GetSensorSlotsTemp(sensor.Slots[0], reservation.Value))
          mHwManager.SlotReservedForPair.Remove(slot);

        var bandwidthIndex = mHwManager.TypeToBW[sensor.Properties.Type].IndexOf(reservation.Value);
        var reducedBandwidth = mHwManager.TypeToBW[sensor.Properties.Type][bandwidthIndex + 1];
        ReserveSensorBandwidthSlots(sensor, reducedBandwidth);
      }
    }

    /// <summary>
    /// Chooses the slot a new sensor is paired to. It first reserves the slots of every existing
    /// physical sensor at its configured bandwidth. For a known sensor type on a base or CENTRO
    /// setup, it tries each width the type allows, widest first, and returns the first slot of a
    /// fully unreserved placement, shrinking other reservations between its two passes. Otherwise
    /// it returns the first unreserved slot in the fixed pair order, shrinking reservations once
    /// when every slot is taken. Returns -1 when nothing is found.
    /// </summary>
    internal int SmartGetNextSlot(int SensorType = 31)
    {
      // The fixed order fills slots 0 to 3 and 16 to 19 first, then 8 to 11 and 24 to 27, then 31
      // to 28, 23 to 20, 15 to 12 and 7 to 4. LITE devices use 0, 8, 4, 12. With 0 and 1 reserved,
      // the answer is 2.
      var fullOrder = new List<int>(FullBWPairOrder);
      var liteOrder = new List<int>(LiteBWPairOrder);
      mHwManager.SlotReservedForPair.Clear();

      var physicalComponents = GetPhysicalComponents();
      foreach (var comp in physicalComponents)
        ReserveSensorBandwidthSlots(comp);

      if (BaseCount > 0 || TorrentCount > 0)
      {
        for (var i = 0; i < fullOrder.Count; i++)
        {
          if (mHwManager.SlotReservedForPair.Contains(fullOrder[i]))
            fullOrder[i] = -1;
        }
      }
      else if (LiteCount > 0)
      {
        for (var i = 0; i < liteOrder.Count; i++)
        {
          if (mHwManager.SlotReservedForPair.Contains(liteOrder[i]))
            liteOrder[i] = -1;
        }
      }

      if (SensorType != -1 && LiteCount <= 0)
      {
        while (mHwManager.SlotReservedForPair.Count != physicalComponents.Count || physicalComponents.Count == 0)
        {
          foreach (var bandwidth in mHwManager.TypeToBW[SensorType])
          {
            var placements = mHwManager.GetSensorPlacements(bandwidth);
            foreach (var options in placements)
            {
              if (!mHwManager.SlotReservedForPair.Any(value => options.Contains(value)))
                return options[0];
            }

            ReduceReservedSensorBandwidthSlots();

            foreach (var options in placements)
            {
              if (!mHwManager.SlotReservedForPair.Any(value => options.Contains(value)))
                return options[0];
            }
          }
        }
      }
      else if (BaseCount > 0 || TorrentCount > 0)
      {
        if (mHwManager.SlotReservedForPair.Count == MAX_NUM_SENSORS)
          ReduceReservedSensorBandwidthSlots();

        // The order is rebuilt after a possible shrink, so it reflects the reservations as they
        // now stand.
        fullOrder = new List<int>(FullBWPairOrder);
        for (var i = 0; i < fullOrder.Count; i++)
        {
          if (mHwManager.SlotReservedForPair.Contains(fullOrder[i]))
            fullOrder[i] = -1;
        }

        foreach (var slot in fullOrder)
        {
          if (slot != -1)
            return slot;
        }
      }
      else if (LiteCount > 0)
      {
        if (mHwManager.SlotReservedForPair.Count == 4)
          ReduceReservedSensorBandwidthSlots();

        liteOrder = new List<int>(LiteBWPairOrder);
        for (var i = 0; i < liteOrder.Count; i++)
        {
          if (mHwManager.SlotReservedForPair.Contains(liteOrder[i]))
            liteOrder[i] = -1;
        }

        foreach (var slot in liteOrder)
        {
          if (slot != -1)
            return slot;
        }
      }

      ApiTrace.Message("Error finding a valid slot to assign sensor to. Are you sure you are not full?");
      return -1;
    }

    /// <summary>
    /// Returns all components except those of type FLEXI or AIM; UnconfigureComponents skips the
    /// same two types when freeing hardware slots.
    /// </summary>
    private List<SensorTrignoRf> GetPhysicalComponents()
    {
      return Components.Where(x => x.Properties.Type != TrignoSensorType.FLEXI && x.Properties.Type != TrignoSensorType.AIM).ToList();
    }

    /// <summary>
    /// Empties the component registry entry by entry on a worker thread.
    /// </summary>
    internal override async Task Destroy()
    {
      await Task.Run(() =>
      {
        foreach (var entry in ComponentRegistry)
          ComponentRegistry.TryRemove(entry.Key, out _);
      });
    }

    /// <summary>
    /// Handles a frame for one slot when the frame number is in the buffer itself, as for dropped
    /// frames. Unknown or unselected slots are ignored, failed self-tests and dropped frames are
    /// counted, and the frame number is aligned in time. Trigger gating then decides whether the
    /// data reaches the frame builder. A finished frame from the builder is added to mOutputQueue.
    /// </summary>
    internal void ProcessFrame(int baseOffset, bool droppedFrame, byte[] buf, int slotNumber)
    {
      var trigger = (DsConfig as TrignoDsConfig)!.Trigger;
      var sensorId = mHwManager.GetPhysicalSensor(slotNumber);
      var frameNumber = (ushort)(buf[0] << 8);
      frameNumber += buf[1];

      if (sensorId == ErrorGuid || !IsComponentSelected(sensorId))
        return;

      if (!CheckForSelfTestPass(sensorId, baseOffset, buf))
      {
        ApiTrace.Message("SelfTestFailed");
        droppedFrame = true;
      }

      if (droppedFrame)
        GetSensorProperties(sensorId).mDroppedFrames++;

      uint alignedFrame = frameNumber;
      ushort alignedSample = 0;
      TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_RF, sensorId, frameNumber, 0, ref alignedFrame, ref alignedSample,
        Components.FirstOrDefault(x => x.Id == sensorId).SensorDelay, false);

      // The trigger state is one object shared by all slots and devices. With a start trigger,
      // frames are dropped until the trigger packet arrives and then until a frame carries its
      // frame number. After that match, startFlag lets every frame through, and startFrame becomes
      // 0 when startFlagAnalog is set.
      if (trigger.StartTrig)
      {
        if (!trigger.Status.startTrigReceived)
          return;

        if (!trigger.Status.startFlag)
        {
          if (frameNumber != trigger.Status.startFrame)
            return;

          trigger.Status.startFlag = true;
          if (trigger.Status.startFlagAnalog)
            trigger.Status.startFrame = 0;
        }
      }

      // A stop trigger is latched on the frame whose number matches the reported stop frame. When
      // stopFlagAnalog is set, stopFrame is then replaced by the aligned frame number, so the
      // frame builder sees the aligned value.
      if (trigger.StopTrig && trigger.Status.stopTrigReceived && !trigger.Status.stopFlag && frameNumber == trigger.Status.stopFrame)
      {
        trigger.Status.stopFlag = true;
        if (trigger.Status.stopFlagAnalog)
          trigger.Status.stopFrame = alignedFrame;
      }

      // AddData returns true when the sensor's builder holds all its packets for a frame; only
      // then is a frame taken and queued.
      if (mHwManager.AddData(slotNumber, alignedFrame, droppedFrame, trigger.Status.startTime, trigger.Status.startFrame, trigger.Status.stopTime, trigger.Status.stopFrame, buf))
        mOutputQueue.Add((FwFrame)mHwManager.GetData(slotNumber));
    }

    /// <summary>
    /// Works like the four-argument version, but the frame number is passed in, as it is for live
    /// sensor data. Its start gate is re-entered whenever startFlagAnalog is false, and a matching
    /// frame always sets startFrame to 0. A stop match always replaces stopFrame with the aligned
    /// frame.
    /// </summary>
    internal void ProcessFrame(int baseOffset, bool droppedFrame, byte[] buf, int slotNumber, ushort fn)
    {
      var trigger = (DsConfig as TrignoDsConfig)!.Trigger;
      var sensorId = mHwManager.GetPhysicalSensor(slotNumber);

      if (sensorId == ErrorGuid || !IsComponentSelected(sensorId))
        return;

      if (!CheckForSelfTestPass(sensorId, baseOffset, buf))
      {
        ApiTrace.Message("SelfTestFailed");
        droppedFrame = true;
      }

      if (droppedFrame)
        GetSensorProperties(sensorId).mDroppedFrames++;

      uint alignedFrame = fn;
      ushort alignedSample = 0;
      TimeAlignmentUtility.AlignFrame(SourceType.TRIGNO_RF, sensorId, fn, 0, ref alignedFrame, ref alignedSample,
        Components.FirstOrDefault(x => x.Id == sensorId).SensorDelay, false);

      if (trigger.StartTrig)
      {
        if (!trigger.Status.startTrigReceived)
          return;

        if (!trigger.Status.startFlag || !trigger.Status.startFlagAnalog)
        {
          if (fn != trigger.Status.startFrame)
            return;

          trigger.Status.startFlag = true;
          trigger.Status.startFrame = 0;
        }
      }

      if (trigger.StopTrig && trigger.Status.stopTrigReceived && !trigger.Status.stopFlag && fn == trigger.Status.stopFrame)
      {
        trigger.Status.stopFrame = alignedFrame;
        trigger.Status.stopFlag = true;
      }

      if (mHwManager.AddData(slotNumber, alignedFrame, droppedFrame, trigger.Status.startTime, trigger.Status.startFrame, trigger.Status.stopTime, trigger.Status.stopFrame, buf))
        mOutputQueue.Add((FwFrame)mHwManager.GetData(slotNumber));
    }

    internal TrignoProperties GetSensorProperties(Guid sensorId)
    {
      return (ComponentRegistry[sensorId] as SensorTrignoRf)!.Properties;
    }

    /// <summary>
    /// Fails the self-test when the packet, from byte 4 on, contains a run of at least 40 bytes
    /// matching the start of the fixed 52-byte pattern; the outcome is recorded in the sensor's
    /// properties. A run ends at the first mismatching byte, and the search resumes from that byte.
    /// An all-zero payload matches only two bytes at a time, so it passes.
    /// </summary>
    internal bool CheckForSelfTestPass(Guid sensorId, int baseOffset, byte[] buf)
    {
      var selfTestPattern = new byte[]
      {
        0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255,
        0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255,
        0, 0, 255, 255
      };
      var patternIndex = -1;
      var longestMatch = 0;
      var length = buf.Length;
      var position = 4;

      while (position < length && patternIndex < selfTestPattern.Length)
      {
        if (patternIndex == -1)
        {
          // Look for the start of the pattern
          patternIndex = 0;
          for (; position < length; position++)
          {
            if (buf[position] == selfTestPattern[patternIndex])
              break;
          }
        }
        else
        {
          var matched = 0;
          for (; patternIndex < selfTestPattern.Length && position < length; patternIndex++, position++)
          {
            if (buf[position] != selfTestPattern[patternIndex])
            {
              patternIndex = -1;
              break;
            }
            matched++;
          }
          longestMatch = Math.Max(longestMatch, matched);
        }
      }

      if (longestMatch >= 40)
      {
        GetSensorProperties(sensorId).mSelfTestPassed = false;
        return false;
      }

      GetSensorProperties(sensorId).mSelfTestPassed = true;
      return true;
    }

    /// <summary>
    /// Reads the 32-bit dropped-slot bitmap from bytes 2 to 5, big-endian, with bit n standing for
    /// slot n; a last byte of 0x05 flags slots 0 and 2. Each flagged slot has its last frame set to
    /// this frame number. When the device type allows the slot, it also gets a dropped frame
    /// through ProcessFrame using this same buffer.
    /// </summary>
    internal void ProcessDroppedFrames(int baseOffset, int count, byte[] buf, int[] lastFrame)
    {
      var frameNumber = (ushort)(buf[0] << 8);
      frameNumber += buf[1];

      int droppedSlots = buf[2];
      droppedSlots <<= 8;
      droppedSlots |= buf[3];
      droppedSlots <<= 8;
      droppedSlots |= buf[4];
      droppedSlots <<= 8;
      droppedSlots |= buf[5];

      for (var slot = 0; slot < MAX_NUM_SENSORS; slot++)
      {
        if ((droppedSlots & 1) != 0)
        {
          lastFrame[slot] = frameNumber;
          if (mTrignoComms[baseOffset].IsTypeValidSlot(slot))
            ProcessFrame(baseOffset, true, buf, slot);
        }
        droppedSlots >>= 1;
      }
    }

    /// <summary>
    /// Fills gaps in the USB frame sequence for every slot. While a slot's last frame plus one,
    /// modulo 65536, is not the current frame, a dropped frame is produced for the next number,
    /// zero-filled except for its frame number. Last 100 and current 103 give frames 101 and 102;
    /// last 65535 and current 0 give none. A slot still at -1 is filled from frame 0 to current -
    /// 1. Nothing happens before the first frame is seen.
    /// </summary>
    internal void ProcessDroppedUsbFrames(int baseOffset, int fn, int latestFrame, int[] lastFrame)
    {
      var frameRange = 65536;
      var framesDropped = false;
      var droppedBuf = new byte[256];

      if (latestFrame == -1)
        return;

      if (fn > frameRange - 1)
        return;

      for (var slot = 0; slot < MAX_NUM_SENSORS; slot++)
      {
        while ((lastFrame[slot] + 1) % frameRange != fn)
        {
          framesDropped = true;
          var missingFrame = (ushort)lastFrame[slot];
          missingFrame++;
          droppedBuf[0] = (byte)(missingFrame >> 8);
          droppedBuf[1] = (byte)missingFrame;
          if (mTrignoComms[baseOffset].IsTypeValidSlot(slot))
            ProcessFrame(baseOffset, true, droppedBuf, slot);
          lastFrame[slot] = (lastFrame[slot] + 1) % frameRange;
        }
      }

      if (framesDropped)
        ApiTrace.Message("USB communication stalled by another driver on frame.");
    }

    /// <summary>
    /// Battery packets pack one 4-bit reading per slot from byte 4 on: an odd slot uses the low
    /// nibble and an even slot the high nibble. Slot 5 reads the low nibble of byte 6. On LITE
    /// devices the slot is divided by 4 first, so slot 8 reads the high nibble of byte 5. For
    /// multi-slot sensors, the first slot with a positive percentage wins; otherwise the last
    /// slot's values are kept.
    /// </summary>
    internal void ProcessFrameTypeBattery(int baseOffset, byte[] buf)
    {
      foreach (var sensor in Components)
      {
        if (!ContainComponent(sensor.Id))
          continue;

        var properties = GetSensorProperties(sensor.Id);
        var batteryPercent = -1f;
        var batteryVoltage = -1f;
        for (var i = 0; i < sensor.Slots.Length; i++)
        {
          var slot = sensor.Slots[i];
          if (mTrignoComms[baseOffset].IsType(TRIGNO_TYPE.LITE))
            slot /= 4;

          // two sensors share each byte, one per nibble
          var index = 4 + slot / 2;
          if (slot % 2 == 1)
            batteryVoltage = CalculateBatteryVoltage((byte)(buf[index] & 15));
          else
            batteryVoltage = CalculateBatteryVoltage((byte)((buf[index] & 240) >> 4));

          batteryPercent = CalculateBatteryPercent(batteryVoltage);
          if (batteryPercent > 0f)
            break;
        }

        properties.mBatteryVoltage = batteryVoltage;
        properties.mBatteryPercent = batteryPercent;
      }
    }

    /// <summary>
    /// Scales a 10-bit reading to 0–5 V, so 512 gives 2.5 V.
    /// </summary>
    public float CalculateBatteryVoltage(ushort tenBitReading)
    {
      return 5f * tenBitReading / 1024f;
    }

    /// <summary>
    /// Maps a 4-bit reading in steps of 0.064 V upward from 3.24 V: 0 gives 3.24 V, 10 gives 3.88 V
    /// and 15 gives 4.2 V.
    /// </summary>
    public float CalculateBatteryVoltage(byte byteReading)
    {
      return (64f * byteReading + 3240f) / 1000f;
    }

    public float CalculateBatteryPercent(byte byteReading)
    {
      var voltage = CalculateBatteryVoltage(byteReading);
      return CalculateBatteryPercent(voltage);
    }

    /// <summary>
    /// Equivalent to (voltage - 3.3) / 0.7625, capped at 1 but not floored. 3.88 V gives about
    /// 0.76, 4.2 V gives 1, and 3.24 V gives about -0.08.
    /// </summary>
    public float CalculateBatteryPercent(float voltage)
    {
      var percent = (BATTERY_VOLTAGE_DIF - (BATTERY_VOLTAGE_MAX - voltage)) / BATTERY_VOLTAGE_DIF;
      return percent >= 1f ? 1f : percent;
    }

    /// <summary>
    /// Accepts a start-trigger packet only while TimeAlignmentUtility awaits one. Bytes 0–1 hold
    /// the frame and bytes 2–3 the time, both big-endian. Both are stored in the shared trigger
    /// status that ProcessFrame gates on and registered with TimeAlignmentUtility.
    /// </summary>
    internal void TriggerStart(byte[] buf)
    {
      var trigger = (DsConfig as TrignoDsConfig)!.Trigger;
      if (!TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER)
        return;

      var frame = (ushort)(buf[0] << 8);
      frame += buf[1];
      trigger.Status.startFrame = frame;
      ApiTrace.Message($"Trigger at {trigger.Status.startFrame}");

      var time = (ushort)(buf[2] << 8);
      time += buf[3];
      trigger.Status.startTime = time;
      trigger.Status.startTrigReceived = true;
      TimeAlignmentUtility.Instance.RegisterStartTrigger(frame, time);
    }

    /// <summary>
    /// Uses the same packet layout as TriggerStart, and also requires the trigger status to have
    /// stopTrig set.
    /// </summary>
    internal void TriggerStop(byte[] buf)
    {
      var trigger = (DsConfig as TrignoDsConfig)!.Trigger;
      if (!trigger.Status.stopTrig || !TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER)
        return;

      var frame = (ushort)(buf[0] << 8);
      frame += buf[1];
      trigger.Status.stopFrame = frame;

      var time = (ushort)(buf[2] << 8);
      time += buf[3];
      trigger.Status.stopTime = time;
      trigger.Status.stopTrigReceived = true;
      TimeAlignmentUtility.Instance.RegisterStopTrigger(frame, time);
    }

    public bool TurnOffAllSensors(int baseIndex)
    {
      return mTrignoComms[baseIndex].TurnOffAllSensors();
    }

    internal static bool[] TRIGGERED_SENSORS = null;

    internal readonly object m_isIdentificationStreamingLock = new object();
    internal bool[] m_isIdentificationStreaming = new bool[1];

    internal bool[] IsIdentificationStreaming
    {
      get
      {
        lock (m_isIdentificationStreamingLock)
          return m_isIdentificationStreaming;
      }
      set
      {
        lock (m_isIdentificationStreamingLock)
          m_isIdentificationStreaming = value;
      }
    }

    /// <summary>
    /// Clears mRun and spins until every identification flag is false, re-reading the array on each
    /// pass.
    /// </summary>
    public void StopSensorIdentification()
    {
      bool[] isIdentificationStreaming;
      Func<bool, bool> predicate;
      mRun = false;
      do
      {
        isIdentificationStreaming = IsIdentificationStreaming;
        predicate = (item) => item;
      } while (isIdentificationStreaming.Any(predicate));
    }

    /// <summary>
    /// Puts the sensor with the given ID in one sample mode and every other known sensor in
    /// another, with all digital outputs off. Each device then streams in the background, handling
    /// only battery packets, until StopSensorIdentification clears mRun. Afterwards each device
    /// restores its components' configured outputs and sample modes. Returns false for an unknown
    /// ID; otherwise returns true once the background work has started.
    /// </summary>
    public bool SensorIdentification(int find)
    {
      var flipBit = new bool[MAX_NUM_SENSORS]; // sensor component analog power control
      var bit0_F = new bool[MAX_NUM_SENSORS]; // sensor component digital output 0
      var bit1_F = new bool[MAX_NUM_SENSORS]; // sensor component digital output 1
      var bit2_F = new bool[MAX_NUM_SENSORS]; // sensor component digital output 2
      var modeFlag = new int[MAX_NUM_SENSORS]; // sensor config sample mode

      if (!Components.Select(x => x.Properties.Sid).Contains(find))
      {
        ApiTrace.Message($"Could not find sensor with ID: {find} ");
        return false;
      }

      foreach (var component in Components)
      {
        // The flag arrays are indexed by first slot modulo 32 and shared by all device tasks.
        var slot = component.Slots[0] % MAX_NUM_SENSORS;

        bit0_F[slot] = false;
        bit1_F[slot] = false;
        bit2_F[slot] = false;
        flipBit[slot] = component.Configuration.AnalogPowerControl;

        if (component.Properties.Sid == find)
          modeFlag[slot] = 1000; // Blink Mode
        else
          modeFlag[slot] = 1023; // Sleep Mode
      }

      if (DatasourceState != EXCLUSIVE_STATE.NONE)
        throw new BaseUSBBusyException("Base is already scanning or streaming.");
      DatasourceState = EXCLUSIVE_STATE.IDENTIFY;

      var _ = Task.Run(() =>
      {
        IsIdentificationStreaming = new bool[BaseCount + TorrentCount + LiteCount];
        ApiTrace.Message("Enter sensor identification mode for selected sensor...");
        Parallel.For(0, BaseCount + TorrentCount + LiteCount,
          index =>
          {
            IsIdentificationStreaming[index] = true;
            TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, false, mTrignoComms[index].ForceSimulatedData, false, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, bit0_F, bit1_F, bit2_F, modeFlag, ref mTrignoComms[index]);
            if (!mTrignoComms[index].Open())
            {
              ApiTrace.Message("Could not open a connection to base unit " + index);
              IsIdentificationStreaming[index] = false;
              return;
            }

            if (!mTrignoComms[index].StartWithNoTriggers())
            {
              ApiTrace.Message("Could not start base " + index);
              mTrignoComms[index].Flush();
              mTrignoComms[index].Close();
              IsIdentificationStreaming[index] = false;
              return;
            }

            var buf = new byte[256];

            mRun = true;

            if (mTrignoComms[index].IsType(TRIGNO_TYPE.LITE))
            {
              mTrignoComms[index].SetTimeouts(1, 1000);
            }

            while (mRun)
            {
              var result = mTrignoComms[index].ReadFrame(out var type, out var count, buf, mTrignoComms[index].IsType(TRIGNO_TYPE.CENTRO), false, false);

              // Only LITE devices stop on a read error other than NO_FRAME_AVAILABLE; other device
              // types keep looping.
              if (result != BaseComms.READ_FRAME_RESULT.SUCCESS && mTrignoComms[index].IsType(TRIGNO_TYPE.LITE) && result != BaseComms.READ_FRAME_RESULT.NO_FRAME_AVAILABLE)
              {
                ApiTrace.Message("Error reading frame, sensor identification stopping for base " + index);
                mTrignoComms[index].Stop();
                mTrignoComms[index].Flush();
                mTrignoComms[index].Close();
                mRun = false;
              }

              if (type == PACKET_TYPE.BATTERY)
              {
                ProcessFrameTypeBattery(index, buf);
              }
            }

            foreach (var component in Components)
            {
              var slot = component.Slots[0] % MAX_NUM_SENSORS;

              bit0_F[slot] = component.Configuration.DigitalOutput0;
              bit1_F[slot] = component.Configuration.DigitalOutput1;
              bit2_F[slot] = component.Configuration.DigitalOutput2;
              flipBit[slot] = component.Configuration.AnalogPowerControl;
              modeFlag[slot] = component.Configuration.SampleMode;
            }

            mTrignoComms[index].Stop();

            mTrignoComms[index].Flush();
            mTrignoComms[index].Close();

            if (mTrignoComms[index].IsType(TRIGNO_TYPE.LITE))
            {
              mTrignoComms[index].SetTimeouts(1, 1000);
            }
            TrignoUtils.SetDataGatheringConfiguration(m_rfBitrateControl, false, mTrignoComms[index].ForceSimulatedData, false, m_baseLowPowerTransmissions, m_sensorLowPowerTransmissions, flipBit, bit0_F, bit1_F, bit2_F, modeFlag, ref mTrignoComms[index]);
            IsIdentificationStreaming[index] = false;
            ApiTrace.Message("Sensor identification complete.");
          });
        // The state returns to NONE only after every device's task has finished.
        DatasourceState = EXCLUSIVE_STATE.NONE;
      });

      return true;
    }

    /// <summary>
    /// Reselects components within a bandwidth budget. All are deselected; then, in PairNumber
    /// order, each one marked IsSelected is enabled while its bandwidth still fits, and the rest
    /// lose IsSelected. With one base (32 slots) and selected bandwidths 8, 8, 8, 8, 2, the first
    /// four use 32 and the fifth is dropped. Returns the slots used.
    /// </summary>
    public int SmartSensorSelect()
    {
      var maxSlots = SupportedNumberOfSlots();

      var slotsCounter = 0;

      foreach (var activeSensor in Components.Where(x => x.State == SelectionState.Allocated))
      {
        DisableSelectedComponent(activeSensor).Wait();
      }

      foreach (var comp in Components)
      {
        var currbw = comp.Configuration.Bandwidth;
        if (currbw <= 0)
          currbw = 1;
        if (slotsCounter + currbw <= maxSlots && comp.IsSelected)
        {
          EnableSelectedComponent(comp).Wait();
          slotsCounter += currbw;
        }
        else
        {
          comp.IsSelected = false;
        }
      }
      return slotsCounter;
    }

    public bool GetDacChannelConfigurationControl(int baseIndex, out DAC_CHANNEL_CONFIGURATION_CONTROL[] channelConfiguraitons)
    {
      return mTrignoComms[baseIndex].GetDacChannelConfigurationControl(out channelConfiguraitons) == BaseComms.SEND_COMMAND_RESULT.SUCCESS;
    }

    /// <summary>
    /// Picks allocated sensors that have a channel at a rounded 1926 Hz, in list order, while their
    /// slots total at most 16. A sensor that would exceed 16 is skipped, but smaller later ones can
    /// still fit: slot counts 4, 8, 8, 2 select the first, second and fourth.
    /// </summary>
    internal List<SensorTrignoRf> FindDACConfigurableSensors()
    {
      var list = new List<SensorTrignoRf>();
      var sum = 0;
      var nextSum = 0;
      foreach (SensorTrignoRf sensor in Components.Where(x => x.State == SelectionState.Allocated))
      {
        var channelFlag = false;
        foreach (ChannelTrigno channel in sensor.TrignoChannels)
        {
          if (Math.Round(channel.SampleRate) == 1926)
          {
            channelFlag = true;
          }
        }

        nextSum = sum + sensor.Slots.Length;
        if (channelFlag && nextSum <= 16)
        {
          list.Add(sensor);
          sum += sensor.Slots.Length;
        }
      }
      return list;
    }

    /// <summary>
    /// Builds and sends, per device, a 64-entry channel table for analog output. DAC_ENABLED is
    /// checked at the start of each device's pass, so when it is off from the start, no device is
    /// configured and the result is false. The result is true only if every device accepted its
    /// table.
    /// </summary>
    public bool SetDacChannelConfigurationControl()
    {
      var ret = true;

      for (var i = 0; i < mTrignoComms.Length; i++)
      {
        if (!DAC_ENABLED) return false;
        var enableKernel = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        mTrignoComms[i].SetDacOutputControl(enableKernel);
        var configureSensors = FindDACConfigurableSensors();
        var dacArray = new DAC_CHANNEL_CONFIGURATION_CONTROL[64];
        var basePos = 0;
        foreach (var sensor in configureSensors)
        {
          var x = 0;
          var numOfChannelsUsedForDAC = 0;
          var lastChan = 0d;

          var orderedSensorSlots = new int[sensor.Slots.Length];
          Array.Copy(sensor.Slots, orderedSensorSlots, sensor.Slots.Length);
          Array.Sort(orderedSensorSlots);
          // Channel positions are byte offsets within the sensor's data, 480 bytes per slot of its
          // sorted slot list, so offset 500 maps to the second slot at offset 20. 1926 Hz channels
          // fill consecutive entries from the sensor's base position. 148 Hz channels go to
          // entries 16, 32 and 48 past it, and from the fourth such channel on multi-slot sensors,
          // to entry 17 onward.
          for (var j = 0; j < sensor.TrignoChannels.Count; j++)
          {
            var chan = new DAC_CHANNEL_CONFIGURATION_CONTROL();
            var type = sensor.TrignoChannels[j].Type;
            var hz = Math.Round(sensor.TrignoChannels[j].SampleRate);
            chan.slot = orderedSensorSlots[(int)Math.Floor(lastChan / 480)];
            chan.offset = (int)lastChan % 480;
            chan.sampleSize = sensor.TrignoChannels[j].SampleSize - 5;

            if (hz == 1926)
            {
              dacArray[basePos + x] = chan;
              x++;
            }

            if (hz == 148)
            {
              // ACC and GYRO channels at 148 Hz are marked to skip samples, and are signed when
              // the sample mode is above 25. Their offset moves back by SampleSize ×
              // (SamplesPerFrame - 1) times the channel's position within its group of three.
              if (type == ChannelTypes.ACC || type == ChannelTypes.GYRO)
              {
                if (sensor.Configuration.SampleMode > 25)
                  chan.signedSamples = true;
                chan.sampleSkip = true;
                var differenceInSamples = sensor.TrignoChannels[j].SampleSize * (sensor.TrignoChannels[j].SamplesPerFrame - 1);
                chan.offset = (int)lastChan % 480 - (differenceInSamples * (numOfChannelsUsedForDAC % 3));
              }

              if (numOfChannelsUsedForDAC < 3)
                dacArray[basePos + (16 * (numOfChannelsUsedForDAC + 1))] = chan;

              if (numOfChannelsUsedForDAC >= 3 && sensor.Slots.Length > 1)
                dacArray[basePos + 1 + (16 * (numOfChannelsUsedForDAC - 2))] = chan;
              numOfChannelsUsedForDAC++;
            }

            lastChan = lastChan + sensor.TrignoChannels[j].SamplesPerFrame * sensor.TrignoChannels[j].SampleSize;
          }

          // The next sensor's entries start after this sensor's slot count, so the table is packed
          // by slots, not by channels.
          basePos += sensor.Slots.Length;
        }

        ret &= mTrignoComms[i].SetDacChannelConfigurationControl(dacArray) == BaseComms.SEND_COMMAND_RESULT.SUCCESS;
      }

      return ret;
    }

    /// <summary>
    /// Passes straight through to the chosen device's video sync output setting, as does the setter
    /// below.
    /// </summary>
    public bool GetVideoSyncOutputControl(int baseIndex, out VIDEO_SYNC_FREQUENCY currentFrequency)
    {
      return mTrignoComms[baseIndex].GetVideoSyncOutputControl(out currentFrequency);
    }

    public bool SetVideoSyncOutputControl(int baseIndex, VIDEO_SYNC_FREQUENCY currentFrequency)
    {
      return mTrignoComms[baseIndex].SetVideoSyncOutputControl(currentFrequency);
    }

    /// <summary>
    /// Named sets of four frequency values, sent to a device as they are. CUSTOM holds zeros and is
    /// also the answer for any reading that matches no set.
    /// </summary>
    public Dictionary<FREQUENCY_SETS, List<int>> FrequencySetValues { get; } = new Dictionary<FREQUENCY_SETS, List<int>>
    {
      { FREQUENCY_SETS.A, new List<int>() { 2, 15, 52, 74 } },
      { FREQUENCY_SETS.B, new List<int>() { 2, 14, 20, 42 } },
      { FREQUENCY_SETS.C, new List<int>() { 47, 56, 69, 74 } },
      { FREQUENCY_SETS.D, new List<int>() { 2, 8, 62, 74 } },
      { FREQUENCY_SETS.CUSTOM, new List<int>() { 0, 0, 0, 0 } },
    };

      /// <summary>
      /// Sends the named set's four values. An unknown set returns false without contacting the
      /// device.
      /// </summary>
      public bool ChangeFrequencySet(int baseIndex, FREQUENCY_SETS frequencySet)
    {
      var returnStatus = FrequencySetValues.TryGetValue(frequencySet, out var freqSet);

      return returnStatus && mTrignoComms[baseIndex].SetBaseFrequency(freqSet[0], freqSet[1], freqSet[2], freqSet[3]) == BaseComms.SEND_COMMAND_RESULT.SUCCESS;
    }

    /// <summary>
    /// Reads the device's four values and returns the first set whose values match in order. A read
    /// of all zeros matches CUSTOM's own entry, and a failed read gives UNKNOWN and false.
    /// </summary>
    public bool GetFrequencySet(int baseIndex, out FREQUENCY_SETS freqSet)
    {
      if (mTrignoComms[baseIndex].GetBaseFrequency(out var freq0, out var freq1, out var freq2, out var freq3) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
      {
        freqSet = FREQUENCY_SETS.UNKNOWN;
        return false;
      }

      var params_ = new List<int> { freq0, freq1, freq2, freq3 };

      foreach (var set in FrequencySetValues)
      {
        var compareSuccess = true;

        for (var i = 0; i < 4; i++)
        {
          if (set.Value[i] != params_[i])
          {
            compareSuccess = false;
            break;
          }
        }

        if (compareSuccess)
        {
          freqSet = set.Key;
          return true;
        }
      }
      // Went through all the existing states, means freq is custom
      freqSet = FREQUENCY_SETS.CUSTOM;
      return true;
    }

    /// <summary>
    /// Deletes both local storage copies and then the device's flash. &amp;&amp; stops at the first
    /// failure, so the flash is erased only when both deletions succeed.
    /// </summary>
    public override bool EraseMemory(int baseIndex)
    {
      return mLocalStorageManager.DeleteSystemStateStorage() &&
             mDeprecatedLocalStorageManager.DeleteSystemStateStorage() &&
             mTrignoComms[baseIndex].EraseFlash() == BaseComms.SEND_COMMAND_RESULT.SUCCESS;
    }

    /// <summary>
    /// Wired analog input and event marker settings are not handled here and report false. The
    /// wired analog input methods are virtual so a subclass can handle them.
    /// </summary>
    public virtual bool SetWiredAnalogInputConfiguration(int deviceIndex, WiredAnalogInputSettings settings)
    {
      return false;
    }

    public virtual bool GetWiredAnalogInputConfigurations(int deviceIndex, out WiredAnalogInputSettings settings)
    {
      settings = new WiredAnalogInputSettings();
      return false;
    }

    public bool SetEventMarkerConfiguration(int deviceIndex, EventMarkerSettings settings)
    {
      return false;
    }

    public bool GetEventMarkerConfigurations(int deviceIndex, out EventMarkerSettings settings)
    {
      settings = new EventMarkerSettings();
      return false;
    }

    /// <summary>
    /// Copies a component's current settings into its memory entry for every device that has one:
    /// sample mode, three digital outputs (the third stored as DIO_6), name, channel names,
    /// selection, and first slot as PairNumber. Nothing is written while device memory is disabled
    /// or when the device has no entry for the ID.
    /// </summary>
    public void UpdateMemoryComponentInfo(int sid)
    {
      var comp = Components.FirstOrDefault(c => c.Properties.Sid == sid) as SensorTrignoRf;
      foreach (var comm in mTrignoComms)
      {
        var hashCode = comm.GetHashCode();

        if (mDeviceMemoryManager.MemoryComponentInformation.TryGetValue(hashCode, out var devices))
        {
          devices.TryGetValue(sid, out var entry);
          if (DeviceMemoryEnable && entry != null)
          {
            var trignoEntry = entry as TrignoSensorMemoryEntry;
            trignoEntry!.Mode = comp!.Configuration.SampleMode;
            trignoEntry.DIO_0 = comp.Configuration.DigitalOutput0;
            trignoEntry.DIO_1 = comp.Configuration.DigitalOutput1;
            trignoEntry.DIO_6 = comp.Configuration.DigitalOutput2;
            trignoEntry.Name = comp.FriendlyName;
            trignoEntry.ChannelNames = comp.Chans.Select(channel => channel.Name).ToList();
            trignoEntry.IsSelected = comp.IsSelected;
            trignoEntry.PairNumber = comp.Slots[0];
          }
        }
      }
    }

    /// <summary>
    /// Saves device 0's memory entries to both local stores, skipping any store that is null.
    /// </summary>
    public void UpdateSystemStateLocalStorage()
    {
      var deviceInfo = mDeviceMemoryManager.RetrieveComponentInformation(mTrignoComms[0].GetHashCode());
      mLocalStorageManager?.SaveSystemStateToStorage(deviceInfo);
      mDeprecatedLocalStorageManager?.SaveSystemStateToStorage(deviceInfo);
    }

    /// <summary>
    /// Virtual so a subclass can provide the update; this class always throws.
    /// </summary>
    public virtual Task<int> CentroFirmwareUpdate(int baseIndex, FirmwareVersions.CentroFirmwareVersions.CentroFirmwareVersionSet firmwareVersionSet, CancellationToken cancellationToken)
    {
      throw new NotSupportedException("Centro firmware update is not supported by this data source.");
    }

    /// <summary>
    /// Updates a LITE dongle. When isExpectedToBeInSDFUMode is set,
    /// TrignoLiteSerialComm.BootLoaderUpdate must succeed first. The device is then put into DFU
    /// mode (which waits 10 s) and closed, every DFU device is flashed, and the dongle must answer
    /// on its recorded port. The new firmware is read back, written into the first Info entry that
    /// has a firmware key, and re-checked with UpdateDataSourceErrors. Every failure ends in
    /// BaseDetectionFailedException, and any exception during DFU entry is replaced by that same
    /// exception.
    /// </summary>
    public async Task<bool> LiteFirmwareUpdate(int baseIndex, FirmwareVersions.LiteFirmwareVersions.LiteFirmwareVersion targetFirmwareVersion, bool isExpectedToBeInSDFUMode)
    {
      ApiTrace.Message("Lite firmware update triggered");
      await Task.Delay(1000);

      if (isExpectedToBeInSDFUMode && !TrignoLiteSerialComm.BootLoaderUpdate(TRIGNO_TYPE.LITE))
      {
        throw new BaseDetectionFailedException("Lite Firmware Update Failed: Failed to connect in Device Firmware Update mode.");
      }

      var comms = mTrignoComms[baseIndex];
      var comPort = comms.HardwareDevicePort;
      try
      {
        if (!EnterDFUMode(baseIndex, ref comPort))
        {
          throw new Exception();
        }
        ApiTrace.Message("Successfully entered DFU mode");
      }
      catch
      {
        throw new BaseDetectionFailedException("Lite Firmware Update Failed: Failed to connect in Device Firmware Update mode.");
      }

      comms.Close();
      await Task.Delay(500);
      TrignoLiteSerialComm.FirmwareUpdateAllDfuDevices(targetFirmwareVersion, TRIGNO_TYPE.LITE, out _);
      if (TrignoLiteSerialComm.Ping(comPort) && TrignoLiteSerialComm.GetDevice(comPort, TRIGNO_TYPE.LITE))
      {
        // Acquire new firmware version
        var firmwareVersionLength = 2;
        var updatedFirmwareVersion =
          GetFirmwareVersion(baseIndex, firmwareVersionLength);
        var firmwareKey = "Current Firmware Version";
        foreach (var baseInfo in Info)
        {
          if (baseInfo.ContainsKey(firmwareKey))
          {
            baseInfo[firmwareKey] = updatedFirmwareVersion;
            break;
          }
        }
        
        UpdateDataSourceErrors(baseIndex, updatedFirmwareVersion);
        ApiTrace.Message("Lite sensor USB enumeration successful. Firmware update complete.");
        return true;
      }

      throw new BaseDetectionFailedException("Lite Firmware Update Failed: Lite sensor USB enumeration failed.");
    }

    /// <summary>
    /// Sends ENTER_DFU_MODE with no payload, records the device's port for the later reconnect
    /// check, and blocks the thread for 10 s.
    /// </summary>
    public bool EnterDFUMode(int baseIndex, ref string commPort)
    {
      int count;
      if (mTrignoComms[baseIndex].SendCommandWithReply(PACKET_TYPE.ENTER_DFU_MODE, 0, Array.Empty<byte>(), out count, true, true, false) != BaseComms.SEND_COMMAND_RESULT.SUCCESS)
      {
        ApiTrace.Message("Failed to enter DFU mode on Trigno Lite.");
        return false;
      }

      commPort = mTrignoComms[baseIndex].HardwareDevicePort;
      Thread.Sleep(10000);
      return true;
    }

    /// <summary>
    /// Closes every LITE connection and logs each one that fails to close; other device types are
    /// left as they are.
    /// </summary>
    public void ClearCommPorts()
    {
      for (var i = 0; i < mTrignoComms.Length; i++)
      {
        if (mTrignoComms[i].IsType(TRIGNO_TYPE.LITE))
        {
          if (!mTrignoComms[i].Close())
          {
            ApiTrace.Message($"Unable to close Lite {i} communication.");
          }
        }
      }
    }

    /// <summary>
    /// Reads the four frequency values and adds 2400 to each, so a stored 15 is reported as 2415.
    /// </summary>
    internal void GetBaseFrequencies(int baseIndex, out int freq0, out int freq1, out int freq2, out int freq3)
    {
      mTrignoComms[baseIndex].GetBaseFrequency(out freq0, out freq1, out freq2, out freq3);

      freq0 = freq0 + 2400;
      freq1 = freq1 + 2400;
      freq2 = freq2 + 2400;
      freq3 = freq3 + 2400;
    }

    internal static bool DAC_ENABLED = true;

    /// <summary>
    /// Slot map for this data source. Each of the 32 hardware slots points to the Guid of the
    /// sensor using it (ErrorGuid when free), and each sensor has its slot group, data size and
    /// frame builder. The placements list, for every width from 1 to 8, the slot groups a sensor of
    /// that width may occupy. SlotReservedForPair and SlotRangeForPair serve only the outer class's
    /// pairing slot selection.
    /// </summary>
    internal class TrignoHwManager
    {
      /// <summary>
      /// Slots held for existing sensors while a pairing slot is chosen, and the width reserved per
      /// sensor Guid.
      /// </summary>
      public List<int> SlotReservedForPair = new List<int>();
      public Dictionary<Guid, int> SlotRangeForPair = new Dictionary<Guid, int>();

      // Per sensor system setup 
      internal readonly Dictionary<Guid, int[]> mPairOrder;
      internal readonly Dictionary<Guid, int> mDataLength;
      internal readonly Dictionary<Guid, RfFrameBuilder> mRawFrames;

      //*****
      //* Per base memory manager stuff
      //******
      internal readonly List<int> usedSlots;

      /// <summary>
      /// Allowed bandwidths per sensor type, widest first. The reservation code steps down this
      /// list one entry at a time.
      /// </summary>
      internal Dictionary<int, List<int>> TypeToBW = new Dictionary<int, List<int>>
      {
        { TrignoSensorType.STANDARD_LEGACY, new List<int>() { 1 } },
        { TrignoSensorType.SPRING_CONTACT_LEGACY, new List<int>() { 1 } },
        { TrignoSensorType.SNAP_LEAD_LEGACY, new List<int>() { 1 } },
        { TrignoSensorType.BAR_LEGACY, new List<int>() { 1 }  },
        { TrignoSensorType.EKG_LEGACY, new List<int>() { 1 } },
        { TrignoSensorType.LOAD_CELL_LEGACY, new List<int>() { 1 } },
        { TrignoSensorType.GONIOMETER_LEGACY, new List<int>() { 1 } },
        { 8, new List<int>() { 1 } },
        { TrignoSensorType.MINI_LEGACY, new List<int>() { 1 } },
        { TrignoSensorType.LEGACY_IM, new List<int>() { 1 } },
        { TrignoSensorType.DR_LEGACY, new List<int>() { 1 } },
        { TrignoSensorType.STANDARD, new List<int>() { 2, 1 } },
        { TrignoSensorType.TEMPERATURE, new List<int>() { 1 } },
        { TrignoSensorType.QUATTRO, new List<int>() { 4, 2, 1 } },
        { TrignoSensorType.GALILEO, new List<int>() { 4, 2, 1 } },
        { TrignoSensorType.SNAP_LEAD, new List<int>() { 1} },
        { TrignoSensorType.SPRING_CONTACT, new List<int>() { 2, 1 } },
        { TrignoSensorType.FSR, new List<int>() { 4, 1 } },
        { TrignoSensorType.EKG, new List<int>() { 2, 1 } },
        { TrignoSensorType.LOAD_CELL, new List<int>() { 1 } },
        { TrignoSensorType.GONIOMETER, new List<int>() { 1 } },
        { TrignoSensorType.MINI, new List<int>() { 2, 1 } },
        { TrignoSensorType.ANALOG_INPUT, new List<int>() { 4, 2, 1 } },
        { TrignoSensorType.TRIGGER, new List<int>() { 1 } },
        { TrignoSensorType.AVANTI_DOUBLE_MINI, new List<int> { 2, 1 } },
        { TrignoSensorType.AVANTI_DOUBLE_SNAP, new List<int> { 1 } },
        { TrignoSensorType.MAIZE, new List<int> { 8, 6, 2, 1 } },
        { TrignoSensorType.LONG_RANGE , new List<int>() { 8, 6, 2, 1 } },
        { TrignoSensorType.BEND, new List<int>() { 1 } },
      };

      internal Guid[] HardwareSensors;

      // Predefined sensor placements based on bandwidth
      public Dictionary<int, List<int[]>> m_SensorPlacements = new Dictionary<int, List<int[]>>();

      /// <summary>
      /// A trignoNum below 1 removes every placement that touches a slot that is not a multiple of
      /// 4.
      /// </summary>
      public TrignoHwManager(int trignoNum, int trignoLiteNum)
      {
        HardwareSensors = new Guid[MAX_NUM_SENSORS];
        mPairOrder = new Dictionary<Guid, int[]>();
        mDataLength = new Dictionary<Guid, int>();
        mRawFrames = new Dictionary<Guid, RfFrameBuilder>();

        usedSlots = new List<int>();

        PopulateSensorPlacements(trignoNum);

        for (var i = 0; i < HardwareSensors.Length; i++)
        {
          HardwareSensors[i] = ErrorGuid;
        }
      }


      /// <summary>
      /// Builds the placements once. Width k has 32 groups for k = 1, 16 for k = 2, 8 for k = 3 and
      /// 4, and 4 for k = 5 to 8. Group i of width k holds 4*(k-1)*(i/4) + i + 4*j for j = 0 to
      /// k-1. Width 2 gives {0, 4}, {1, 5}, …, {3, 7}, then {8, 12}; width 4 gives {0, 4, 8, 12} up
      /// to {3, 7, 11, 15}, then {16, 20, 24, 28}.
      /// </summary>
      public void PopulateSensorPlacements(int trignoNum)
      {
        if (m_SensorPlacements.Keys.Count == 0)
        {
          for (var k = 1; k < 9; k++)
          {
            var arraySize = HardwareSensors.Length / 4;
            if (k == 1) arraySize *= 4;
            else if (k == 2) arraySize *= 2;
            else if (k >= 5) arraySize /= 2;
            var tempSensorList = new List<int[]>();

            for (var i = 0; i < arraySize; i++)
            {
              var tempArray = new List<int>();
              for (var j = 0; j < k; j++)
              {
                tempArray.Add((4 * (k - 1) * (i / 4)) + (j * 4) + i);
              }
              // The flag is true when the group is kept. With no base or CENTRO, it turns false
              // for any group that contains a blacklisted slot.
              var hasInvalidSlot = true;
              if (trignoNum < 1)
              {
                foreach (var item in mTrignoLiteBlacklistSlots)
                {
                  if (tempArray.Contains(item))
                    hasInvalidSlot = false;
                }
              }

              if (hasInvalidSlot)
                tempSensorList.Add(tempArray.ToArray());
            }
            m_SensorPlacements.Add(k, tempSensorList);
          }
        }
      }

      /// <summary>
      /// Widths outside 1 to 8 have no entry, and the dictionary indexer throws for them.
      /// </summary>
      internal List<int[]> GetSensorPlacements(int bandwidth)
      {
        return m_SensorPlacements[bandwidth];
      }

      /// <summary>
      /// Returns the placement of the given width that starts exactly at slot, or just {slot} when
      /// none does. Slot 4 with width 2 gives {4}, because 4 appears only second, in {0, 4}.
      /// </summary>
      public List<int> GetSensorSlotsTemp(int slot, int bandwidth)
      {
        var options = GetSensorPlacements(bandwidth);

        foreach (var candidate in options)
        {
          if (candidate[0] == slot)
            return candidate.ToList();
        }
        return new List<int>() { slot };
      }

      public List<int[]> GetAllBandwidthOptions()
      {
        var ret = new List<int[]>();
        foreach (var key in m_SensorPlacements.Keys)
        {
          foreach (var arr in m_SensorPlacements[key])
            ret.Add(arr);
        }
        return ret;
      }
      //*******
      //* Utils
      //******
      public Guid GetPhysicalSensor(int slot)
      {
        try
        {
          return HardwareSensors[slot];
        }
        catch
        {
          return TrignoRfDataSource.ErrorGuid;
        }
      }

      public bool ReinitializeRFFRameBuilders()
      {
        foreach (var entry in mRawFrames)
        {
          entry.Value.Init();
        }
        return true;
      }
      /// <summary>
      /// Releases the registration of whichever sensor owns a slot: its slot group is freed in
      /// HardwareSensors and usedSlots and its entries are removed. Returns false when nothing is
      /// registered at all or a removal fails. Returns true when the slot's owner has no complete
      /// registration.
      /// </summary>
      public bool ClearConfiguration(int sensorNum)
      {
        if (mPairOrder == null || mPairOrder.Count == 0)
          return false;

        var key = HardwareSensors[sensorNum];

        if (!mPairOrder.ContainsKey(key) || !mDataLength.ContainsKey(key) || !mRawFrames.ContainsKey(key))
          return true; // no configuration needs to be removed

        var slots = mPairOrder[key]; // array of slots for removal

        if (!mPairOrder.Remove(HardwareSensors[sensorNum]))
          return false;
        if (!mDataLength.Remove(HardwareSensors[sensorNum]))
          return false;
        if (!mRawFrames.Remove(HardwareSensors[sensorNum]))
          return false;

        foreach (var slot in slots)
        {
          HardwareSensors[slot] = TrignoRfDataSource.ErrorGuid;
          usedSlots.Remove(slot);
        }

        return true;
      }

      /// <summary>
      /// Registers a sensor at sensorNum. One packet per frame claims that slot alone and replaces
      /// any earlier registration for the Guid. Wider sensors claim every slot of the placement of
      /// that width containing sensorNum, failing as soon as a slot is already used; the group's
      /// earlier slots stay claimed. The group is then recorded as the sensor's pair order,
      /// together with its data size and a new frame builder.
      /// </summary>
      public bool AddConfiguration(Guid id, int sensorNum, int packetPerFrame, int dataSize)
      {
        if (packetPerFrame == 1)
        {
          HardwareSensors[sensorNum] = id;
          if (!usedSlots.Contains(sensorNum))
            usedSlots.Add(sensorNum);

          if (mPairOrder.ContainsKey(HardwareSensors[sensorNum]))
            mPairOrder[HardwareSensors[sensorNum]] = new int[] { sensorNum };
          else mPairOrder.Add(HardwareSensors[sensorNum], new int[] { sensorNum });

          if (mDataLength.ContainsKey(HardwareSensors[sensorNum]))
            mDataLength[HardwareSensors[sensorNum]] = dataSize;
          else mDataLength.Add(HardwareSensors[sensorNum], dataSize);

          if (mRawFrames.ContainsKey(HardwareSensors[sensorNum]))
            mRawFrames[HardwareSensors[sensorNum]] = new RfFrameBuilder(packetPerFrame, dataSize, id);
          else mRawFrames.Add(HardwareSensors[sensorNum], new RfFrameBuilder(packetPerFrame, dataSize, id));

          return true;
        }

        foreach (var slotGroup in GetSensorPlacements(packetPerFrame))
        {
          if (slotGroup.Contains(sensorNum))
          {
            foreach (var slot in slotGroup)
            {
              HardwareSensors[slot] = id;
              if(!usedSlots.Contains(slot))
                usedSlots.Add(slot);
              else
                return false;
            }
          }
        }

        foreach (var slotGroup in GetAllBandwidthOptions())
        {
          if (slotGroup.Length == packetPerFrame && slotGroup.Contains(sensorNum))
          {
            if (mPairOrder.ContainsKey(HardwareSensors[sensorNum]))
              mPairOrder[HardwareSensors[sensorNum]] = slotGroup;
            else mPairOrder.Add(HardwareSensors[sensorNum], slotGroup);
            if (mDataLength.ContainsKey(HardwareSensors[sensorNum]))
              mDataLength[HardwareSensors[sensorNum]] = dataSize;
            else mDataLength.Add(HardwareSensors[sensorNum], dataSize);
            if (mRawFrames.ContainsKey(HardwareSensors[sensorNum]))
              mRawFrames[HardwareSensors[sensorNum]] = new RfFrameBuilder(packetPerFrame, dataSize, id);
            else mRawFrames.Add(HardwareSensors[sensorNum], new RfFrameBuilder(packetPerFrame, dataSize, id));
            break;
          }
        }

        return true;
      }

      public void MapSensor(int sensorToMap, Guid destinationSensor)
      {
        HardwareSensors[sensorToMap] = destinationSensor;
      }

      /// <summary>
      /// The slot's position within its sensor's pair order is the packet index the builder fills,
      /// so slot 6 in {2, 6, 10} is packet 1. The builder is initialised with the trigger values on
      /// first use.
      /// </summary>
      public bool AddData(int hwSensor, uint frameNum, bool droppedFrame, int startSample, uint startFrame, int stopSample, uint stopFrame, byte[] data)
      {
        var key = HardwareSensors[hwSensor];
        var sensorOffset = Array.IndexOf(mPairOrder[key], hwSensor);

        if (mRawFrames[key].NeedsInit)
          mRawFrames[key].Init(startSample, startFrame, stopSample, stopFrame, frameNum);

        return mRawFrames[key].AddFrameData(data, sensorOffset, droppedFrame);
      }

      /// <summary>
      /// Returns the frame the slot's builder assembled; callers do this only after AddData reports
      /// the frame complete.
      /// </summary>
      public TrignoFrame GetData(int hwSensor)
      {
        var key = HardwareSensors[hwSensor];

        return mRawFrames[key].GetTrignoFrame(SourceType.TRIGNO_RF);
      }

      /// <summary>
      /// Logs the first 32 entries, each padded to six characters, four per line; the array must
      /// hold at least 32 entries.
      /// </summary>
      internal void PrintSlots(int[] slotArray)
      {
        var toPrint = "";
        for (var i = 0; i < HardwareSensors.Length; i++)
        {
          var nextVal = slotArray[i].ToString();

          toPrint += nextVal;
          for (var j = 0; j < 6 - nextVal.Length; j++)
            toPrint += " ";

          if ((i + 1) % 4 == 0 && i != 0)
            toPrint += "\n";
        }
        ApiTrace.Message("\n" + toPrint);
      }
    }

    /// <summary>
    /// Hardware slots per device; flat arrays reserve this many entries per device.
    /// </summary>
    internal const int MAX_NUM_SENSORS = 32;
    /// <summary>
    /// Exclusive activity gate. Scanning, information streaming, identification, configuration and
    /// adding or removing components all require NONE before starting.
    /// </summary>
    internal EXCLUSIVE_STATE DatasourceState;

    internal int BaseCount;
    internal int LiteCount;
    internal int TorrentCount;
    public int[] UnallocatedSensorSIDs;

    /// <summary>
    /// When set, the next run-mode start uses no triggers and clears the flag.
    /// </summary>
    internal bool mStartPause;

    public bool WriteFlashMemoryOnConfig { get => _writeFlashMemoryOnConfig; set => _writeFlashMemoryOnConfig = value; }
    internal bool _writeFlashMemoryOnConfig = true;

    public bool PairingNumberOverwrite { get => _pairingNumberOverwrite; set => _pairingNumberOverwrite = value; }

    /// <summary>
    /// Builds a new list on each access, sorted by PairNumber. Changing the list does not change
    /// the registry, and the cast throws if any registered component is not a SensorTrignoRf.
    /// </summary>
    public List<SensorTrignoRf> Components
    {
      get
      {
        return ComponentRegistry.Values.OrderBy(x => x.PairNumber).Cast<SensorTrignoRf>().ToList();
      }
    }

    List<int> ITrignoRfManager.AllocationBandwidthOptions => AllocationBandwidthOptions;

    int[] ITrignoRfManager.UnallocatedSensorSIDs => UnallocatedSensorSIDs;

    /// <summary>
    /// Allocation grid of sensor IDs, -1 when free; slot s is at row s % 4, column s / 4.
    /// </summary>
    internal int[][] SlotAllocations;
    /// <summary>
    /// Bandwidths still offered to clients. AllocateSensor removes entries through
    /// BandwidthEliminationArray as sensors are placed.
    /// </summary>
    public List<int> AllocationBandwidthOptions = new List<int> { 8, 8, 8, 8, 4, 4, 4, 4, 4, 4, 4, 4, 3, 3, 3, 3, 3, 3, 3, 3, 2, 2, 2, 2, 2, 2, 2, 2, 2,
      2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
    /// <summary>
    /// One row each for bandwidths 1, 2, 3, 4, and 5 or more, listing the option values a sensor of
    /// that width uses up.
    /// </summary>
    internal int[][] BandwidthEliminationArray = new int[][]
    {
      new []  { 1 },
      new []  { 1, 1, 2 },
      new []  { 1, 1, 1, 2, 2, 3, 4 },
      new []  { 1, 1, 1, 1, 2, 2, 3, 4 },
      new []  { 1, 1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 4, 4 }
    };

    private readonly int[] FullBWPairOrder = new int[] { 0, 1, 2, 3, 16, 17, 18, 19, 8, 9, 10, 11, 24, 25, 26, 27, 31, 30, 29, 28, 23, 22, 21, 20, 15, 14, 13, 12, 7, 6, 5, 4 };
    private readonly int[] LiteBWPairOrder = new int[] { 0, 8, 4, 12 };

    /// <summary>
    /// Slot capacity compared in CanStream and ShuffleNeeded; the full constructor sets it from the
    /// device counts.
    /// </summary>
    internal int mNumSensors = MAX_NUM_SENSORS;

    /// <summary>
    /// Length in seconds of a MonitorSingle scan outside pairing.
    /// </summary>
    public double mInformationScanTime = 3;

    public double InformationScanTime { get => mInformationScanTime; set => mInformationScanTime = value; }

    /// <summary>
    /// Length in seconds of the MonitorSingle scan that follows a pairing.
    /// </summary>
    public double mPostPairScanTime = 2;

    public double PostPairScanTime { get => mPostPairScanTime; set => mPostPairScanTime = value; }
    
    /// <summary>
    /// Length of a SensorAssignment scan, in milliseconds.
    /// </summary>
    internal int _slotAllocationTime = 5000;

    public int SlotAllocationTime
    {
      get => _slotAllocationTime;
      set => _slotAllocationTime = value;
    }

    internal BaseComms[] mTrignoComms;
    /// <summary>
    /// Makes each device after the first wait in RunDualBase until device 0 has started.
    /// </summary>
    internal AutoResetEvent baseStartSync;

    /// <summary>
    /// Shared run flag for all reader loops; clearing it stops every device's loop at its next
    /// pass.
    /// </summary>
    internal bool mRun;
    /// <summary>
    /// Starts true and is cleared at the end of ReadFrames' cleanup; StopReadFrames spins while it
    /// is true.
    /// </summary>
    internal bool m_waitingForCompletionTask = true;
    /// <summary>
    /// Maps each sensor ID to the slot it reported in the last SensorAssignment scan.
    /// </summary>
    internal Dictionary<int, int> m_internalSensorNumberVerification = new Dictionary<int, int>();
    /// <summary>
    /// True selects the higher RF bitrate; set by CheckIfDoubleTimeIsNecessary.
    /// </summary>
    internal bool m_rfBitrateControl = true;
    /// <summary>
    /// One bit per allocated slot, with slot s at byte s / 8, bit s % 8.
    /// </summary>
    internal byte[] m_SlotBitfield = new byte[4];

    internal TaskCompletionSource<bool> mRunCompletionState;
    internal TrignoHwManager mHwManager;
    internal readonly TrignoSensorMemoryManager mDeviceMemoryManager;
    private readonly DeviceMemoryLocalStorageManager<TrignoSensorInfo> mLocalStorageManager;
    private readonly DeviceMemoryLocalStorageManager<TrignoSensorInfo> mDeprecatedLocalStorageManager;

    public float ledBrightnessPercent = 1.0f;

    internal static readonly Guid RfDiagnosticGuid = new Guid("99999999-9999-9999-9999-999999999999");
    /// <summary>
    /// Marks a free hardware slot and is what GetPhysicalSensor returns for an out-of-range slot;
    /// ProcessFrame ignores frames mapped to it.
    /// </summary>
    public static readonly Guid ErrorGuid = new Guid(-1, -1, -1, new byte[8]);
    internal static Dictionary<Guid, int> SENSOR_INDEX_BY_GUID;

    internal bool m_baseLowPowerTransmissions = false;
    internal bool m_sensorLowPowerTransmissions = false;
    internal bool m_RepairSensorsFlag = false;

    /// <summary>
    /// BATTERY_VOLTAGE_DIF equals BATTERY_VOLTAGE_MAX - BATTERY_VOLTAGE_MIN, the span that
    /// CalculateBatteryPercent maps to 0 to 1.
    /// </summary>
    internal const float BATTERY_VOLTAGE_MAX = 4.0625f;
    internal const float BATTERY_VOLTAGE_MIN = 3.3f;
    internal const float BATTERY_VOLTAGE_DIF = 0.76250005f;

    /// <summary>
    /// Selects PostPairScanTime for the next MonitorSingle scan.
    /// </summary>
    internal bool PostPairMonitor = false;

    private enum REASSIGNMENT_MODE
    {
      OFF = 0,
      DeselectedSensors = 1,
      Shuffle = 2
    }

    internal bool _pairingNumberOverwrite;
    internal int _expectedSensorAllocationCount;
    internal readonly object m_isInformationStreamingLock = new object();
    internal bool[] m_isInformationStreaming = new bool[1];
    internal BlockingCollection<FwFrame> mOutputQueue;
    internal bool _unselectedSensorsDetected;
    internal bool _performDynamicSlotAllocation;
    internal bool _sensorReassignmentLock;
    internal bool _ignoreFirmwareRequirements;

    /// <summary>
    /// Reads true only while ConfigureComponents has chosen dynamic allocation and the reassignment
    /// lock is off. Assigning the property sets the lock, so assigning true turns dynamic
    /// allocation off.
    /// </summary>
    public bool PerformDynamicSlotAllocation
    {
      get => _performDynamicSlotAllocation && !_sensorReassignmentLock;
      set => _sensorReassignmentLock = value;
    }

    /// <summary>
    /// Quarantine applies only when unselected sensors were found and neither dynamic allocation
    /// nor the lock is active.
    /// </summary>
    internal bool UnselectedSensorsRequireQuarantine
    {
      get => _unselectedSensorsDetected && !_performDynamicSlotAllocation && !_sensorReassignmentLock;
    }

    /// <summary>
    /// True when ConfigureComponents must send a layout and UnconfigureComponents must restore the
    /// natural one.
    /// </summary>
    internal bool SlotAssignmentNecessary
    {
      get => PerformDynamicSlotAllocation || UnselectedSensorsRequireQuarantine;
    }

    /// <summary>
    /// Selects how ReadTrignoFrames starts the device and which packets it handles.
    /// </summary>
    public enum RunMode
    {
      MonitorSingle = 0,
      MonitorDual = 1,
      RunSingleBase = 2,
      RunDualBase = 3,
      Information = 4,
      SensorAssignment = 5
    };

    /// <summary>
    /// Reads and writes the memory manager's MemoryEnabled flag directly.
    /// </summary>
    public bool DeviceMemoryEnable { get => mDeviceMemoryManager.MemoryEnabled; set => mDeviceMemoryManager.MemoryEnabled = value; }

    public bool IgnoreFirmwareRequirements
    {
      get => _ignoreFirmwareRequirements;
      set => _ignoreFirmwareRequirements = value;
    }

    /// <summary>
    /// Returns true when every entry of the static TRIGGERED_SENSORS equals checkVal, including
    /// when the array is empty.
    /// </summary>
    internal static bool ALL_SENSORS_TRIGGERED(bool checkVal)
    {
      foreach (bool trigVal in TRIGGERED_SENSORS)
        if (trigVal != checkVal)
          return false;
      return true;
    }

    internal int[] m_NaturalFlatArray;

    /// <summary>
    /// Zeroes every occurrence of the ID in the first 32 entries, so the ID can then be stored at
    /// exactly one slot.
    /// </summary>
    internal void CheckFlatArray(int sid)
    {
      for (var i = 0; i < MAX_NUM_SENSORS; i++)
      {
        if (m_NaturalFlatArray[i] == sid)
          m_NaturalFlatArray[i] = 0;
      }
    }

    public event EventHandler<int> CentroFirmwareUpdateDeviceCount;

    public event EventHandler CentroFirmwareUpdateDeviceUpdated;

    protected void OnCentroFirmwareUpdateDeviceCount(int deviceCount)
    {
      CentroFirmwareUpdateDeviceCount?.Invoke(this, deviceCount);
    }

    protected void OnCentroFirmwareUpdateDeviceUpdated()
    {
      CentroFirmwareUpdateDeviceUpdated?.Invoke(this, null);
    }

    #region Component Management

    /// <summary>
    /// Pairing goes through PairSensor only while the data source is idle.
    /// </summary>
    public Task<bool> AddTrignoComponent(CancellationToken cancellationToken, int pairNumber, bool RequestToScanManually, int sensorType)
    {
      if (DatasourceState != EXCLUSIVE_STATE.NONE)
        throw new BaseUSBBusyException("Data source is currently streaming or scanning");
      return PairSensor(pairNumber, cancellationToken, sensorType, RequestToScanManually);
    }

    /// <summary>
    /// Throws unless the data source is idle, and returns false when the sensor is not a current
    /// component.
    /// </summary>
    public bool RemoveTrignoComponent(SensorTrignoRf sensor)
    {
      if (DatasourceState != EXCLUSIVE_STATE.NONE)
        throw new BaseUSBBusyException("Data source is currently streaming or scanning");
      if (Components.Contains(sensor))
      {
        RemovePhysicalComponent(sensor);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Each base or CENTRO counts 16 × 2 = 32 slots and each LITE 4, so two bases give 64.
    /// </summary>
    public int SupportedNumberOfSlots()
    {
      var modifierForBw2 = 2;
      if (BaseCount > 0 || TorrentCount > 0)
        return ((BaseCount + TorrentCount) * 16 * modifierForBw2);
      return LiteCount * 4;
    }

    public bool DoubleTimeActive()
    {
      return m_rfBitrateControl;
    }

    /// <summary>
    /// The registry indexer throws for an unknown Guid.
    /// </summary>
    public void ChangeComponentName(Guid id, string name)
    {
      ComponentRegistry[id].FriendlyName = name;
    }

    /// <summary>
    /// Renames the first channel of the sensor with that internal name whose name differs. A
    /// channel already carrying the name is skipped, and false means nothing changed.
    /// </summary>
    public bool ChangeChannelName(int sensorId, string internalName, string name)
    {
      foreach (var component in Components)
      {
        if (component.Properties.Sid == sensorId)
        {
          foreach (var channel in component.TrignoChannels)
          {
            if (channel.InternalName == internalName && !channel.Name.Equals(name))
            {
              channel.Name = name;
              return true;
            }
          }
        }
      }

      return false;
    }

    #endregion Component Management
  }
#pragma warning restore 1591
