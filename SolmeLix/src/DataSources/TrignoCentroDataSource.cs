using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolmeLix.Components;
using SolmeLix.Configurations.DataSource;
using SolmeLix.Exceptions;
using SolmeLix.LocalMemory.BaseMemory;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.Trigno.MemoryManager;
using SolmeLix.Utils.TrignoCentro;

namespace SolmeLix.DataSources;

/// <summary>
/// The RF source for Centro receivers. Besides the RF sensors it sends the Centro's triggers,
/// keeps the wired analog input settings of each Centro (sent when the pipeline arms its
/// output) with their component, and updates the Centro's firmware.
/// </summary>
internal class TrignoCentroDataSource : TrignoRfDataSource
{
  internal WiredAnalogInputSettings[] mWiredAnalogInputSettings;

  public TrignoCentroDataSource(BaseComms[] centroComms, string uniquePipelineIdentifier, DeviceMemoryLocalStorageManager<TrignoSensorInfo> localStorageManager, DeviceMemoryLocalStorageManager<TrignoSensorInfo> deprecatedLocalStorageManager)
    : base(centroComms, uniquePipelineIdentifier, localStorageManager, deprecatedLocalStorageManager)
  {
    mWiredAnalogInputSettings = centroComms.Select(_ => new WiredAnalogInputSettings()).ToArray();
  }

  /// <summary>
  /// Sends the configured triggers to every Centro.
  /// </summary>
  internal override void ConfigureDatasource()
  {
    base.ConfigureDatasource();

    var trigger = (DsConfig as TrignoDsConfig)!.Trigger;
    for (var i = 0; i < mTrignoComms.Length; i++)
    {
      if (!TrignoCentroUtils.SetTriggerConfiguration(ref mTrignoComms[i], ref trigger))
        throw new PipelineException("Failed to configure the Centro triggers...");
    }
  }

  /// <summary>
  /// Keeps the settings for the device and replaces its wired analog input component, which is
  /// left out while the inputs are disabled.
  /// </summary>
  public override bool SetWiredAnalogInputConfiguration(int deviceIndex, WiredAnalogInputSettings settings)
  {
    mWiredAnalogInputSettings[deviceIndex] = settings;

    var id = CreateSensorGUID(deviceIndex, TrignoSensorType.AIM);
    if (ComponentRegistry.TryGetValue(id, out var previous))
      RemovePhysicalComponent(previous);

    return !settings.Enabled || AddPhysicalComponent(new WiredAnalogInputComponent(id, settings));
  }

  /// <summary>
  /// Reads the settings the Centro holds.
  /// </summary>
  public override bool GetWiredAnalogInputConfigurations(int deviceIndex, out WiredAnalogInputSettings settings)
  {
    settings = new WiredAnalogInputSettings();
    return WiredAnalogInputSettings.GetWiredAnalogChannelConfiguration(ref mTrignoComms[deviceIndex], ref settings);
  }

  /// <summary>
  /// Updates the SOM and each radio and DAIO microcontroller the Centro lists from the images
  /// Firmware/CENTRO-{SOM|RADIO|DAIO}-{version}.bin. Returns 0 on success, 1 when an image is
  /// missing (the Centro is not touched) or the status of the first failed update.
  /// </summary>
  public override async Task<int> CentroFirmwareUpdate(int baseIndex, FirmwareVersions.CentroFirmwareVersions.CentroFirmwareVersionSet firmwareVersionSet, CancellationToken cancellationToken)
  {
    var images = new Dictionary<string, string> { { "SOM", firmwareVersionSet.SOM }, { "RADIO", firmwareVersionSet.Radio }, { "DAIO", firmwareVersionSet.DAIO } }
      .ToDictionary(v => v.Key, v => Path.Combine(AppContext.BaseDirectory, "Firmware", $"{TRIGNO_TYPE.CENTRO}-{v.Key}-{v.Value}.bin"));
    foreach (var image in images.Values.Where(image => !File.Exists(image)))
    {
      ApiTrace.Message("Centro firmware update: no firmware image " + image);
      return 1;
    }

    var comm = mTrignoComms[baseIndex];
    var controllers = new List<CentroSerialization.CENTRO_CONTROLLER> { CentroSerialization.CENTRO_CONTROLLER.SOM };
    controllers.AddRange(TrignoCentroUtils.GetListOfMicrocontrollers(ref comm)
      .Select(m => (CentroSerialization.CENTRO_CONTROLLER)(byte)m.mRole)
      .Where(c => Enum.IsDefined(c) && c != CentroSerialization.CENTRO_CONTROLLER.SOM));
    OnCentroFirmwareUpdateDeviceCount(controllers.Count);

    foreach (var controller in controllers)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var image = images[controller == CentroSerialization.CENTRO_CONTROLLER.SOM ? "SOM" : controller == CentroSerialization.CENTRO_CONTROLLER.DAIO ? "DAIO" : "RADIO"];
      var (status, updatedComm) = await CentroSerialization.UpdateCentroFromFile(controller, Path.GetFileName(image), File.ReadAllBytes(image), comm);
      mTrignoComms[baseIndex] = comm = updatedComm;
      if (status != 0)
        return status;
      OnCentroFirmwareUpdateDeviceUpdated();
    }

    return 0;
  }
}
