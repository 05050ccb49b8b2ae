using Newtonsoft.Json.Linq;
using SolmeLix.LocalMemory.BaseMemory;
using SolmeLix.LocalMemory.Configuration.TrignoSystem;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.LocalMemory.Settings;
using SolmeLix.LocalMemory.Triggers;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno.MemoryManager;
using Xunit;

namespace SolmeLix.Tests;

/// <summary>
/// Each test gets its own temp folder, deleted afterwards; the files are built the way Pipeline
/// builds them (LocalMemory for settings and triggers, one storage manager per state file).
/// </summary>
public class LocalMemoryTests : IDisposable
{
    private readonly string mDir = Path.Combine(Path.GetTempPath(), "localmem-" + Guid.NewGuid());

    private string SettingsPath => Path.Combine(mDir, "settings.json");

    public LocalMemoryTests() => Directory.CreateDirectory(mDir);

    public void Dispose() => Directory.Delete(mDir, true);

    /// <summary>
    /// An absent settings.json is written as version 2, enabled and writable. A version-1 file has
    /// no read-only flag, so after its upgrade it reads as stored and writable.
    /// </summary>
    [Fact]
    public void SettingsFileIsWrittenWithDefaultsAndOlderVersionIsRead()
    {
        var settings = new LocalMemory.LocalMemory(mDir).Settings.Settings;
        var file = JObject.Parse(File.ReadAllText(SettingsPath));
        Assert.Equal((2, true, false), ((int)file["Version"], (bool)file["IsBaseMemoryEnabled"], (bool)file["IsBaseMemoryReadOnly"]));
        Assert.Equal((true, false), (settings.IsBaseMemoryEnabled, settings.IsBaseMemoryReadOnly));

        File.WriteAllText(SettingsPath, "{\"Version\":1,\"IsBaseMemoryEnabled\":false}");
        settings = new LocalMemory.LocalMemory(mDir).Settings.Settings;
        Assert.Equal((false, false), (settings.IsBaseMemoryEnabled, settings.IsBaseMemoryReadOnly));
    }

    /// <summary>
    /// A file of an unknown version, broken JSON or a bare null gives the defaults and is kept,
    /// not replaced.
    /// </summary>
    [Theory]
    [InlineData("{\"Version\":3,\"IsBaseMemoryEnabled\":false,\"IsBaseMemoryReadOnly\":true}")]
    [InlineData("{\"Version\":2,\"IsBaseMemoryEnabled\":fal")]
    [InlineData("null")]
    public void UnreadableSettingsFileGivesDefaultsAndIsKept(string text)
    {
        File.WriteAllText(SettingsPath, text);

        var settings = new LocalMemory.LocalMemory(mDir).Settings.Settings;

        Assert.Equal((true, false), (settings.IsBaseMemoryEnabled, settings.IsBaseMemoryReadOnly));
        Assert.Equal(text, File.ReadAllText(SettingsPath));
        // A caller's read-only still holds over the defaults.
        Assert.True(new LocalMemory.LocalMemory(mDir, true).Settings.Settings.IsBaseMemoryReadOnly);
    }

    /// <summary>
    /// Every part comes back through its own versioned reader. The single-channel input mode has
    /// no channel B, which is written as null and must read back as null.
    /// </summary>
    [Fact]
    public void TriggerConfigurationIsWrittenAndReadBack()
    {
        var storage = new LocalMemory.LocalMemory(mDir).Trigger;
        var config = new CentroTriggerConfiguration
        {
            InputTrigger = new InputTrigger(InputTrigger.InputTriggerType.A_START_STOP_RISING, new TriggerChannelSettings(true, 1), null, 3, 4, 5),
            StartOutputTrigger = new OutputTrigger(OutputTrigger.OutputTriggerType.RISING_EDGE, new TriggerChannelSettings(false, 2), 100),
            StopOutputTrigger = new OutputTrigger(OutputTrigger.OutputTriggerType.FALLING_EDGE, new TriggerChannelSettings(true, 3), 200),
            // 148 Hz on the falling edge: division on, period modifier 2, phase shift 3375.
            BeaconSync = new BeaconSync(true, 2, new TriggerChannelSettings(false, 4), 3375),
            IsEventButton1Enabled = true,
            IsStopInputTriggerEnabled = true,
        };

        storage.Write(config);
        var back = storage.Read();

        Assert.Equal(config.InputTrigger, back.InputTrigger);
        Assert.Equal(config.StartOutputTrigger, back.StartOutputTrigger);
        Assert.Equal(config.StopOutputTrigger, back.StopOutputTrigger);
        Assert.Equal(config.BeaconSync, back.BeaconSync);
        Assert.Equal((true, false, false, true), (back.IsEventButton1Enabled, back.IsEventButton2Enabled, back.IsStartInputTriggerEnabled, back.IsStopInputTriggerEnabled));
    }

    /// <summary>
    /// Values differ from each other and from what the older formats fill in (selected, pair -1),
    /// so a swapped or dropped field shows.
    /// </summary>
    [Fact]
    public void SystemStateSavesSensorsAndLoadsThemBack()
    {
        var serializer = new TrignoSystemStateSerializer(new DeviceSystemStateStorage<TrignoSensorInfoLocalMemory>(mDir, "centro-system-state.json"));
        var manager = new DeviceMemoryLocalStorageManager<TrignoSensorInfo>(serializer, new LocalMemory.LocalMemory(mDir).Settings.Settings);
        var sensors = new[]
        {
            new TrignoSensorInfo(101, "Avanti", new List<string> { "EMG", "ACC X" }, false, 3, 5, 7, 9, true, false, true, false, 11, 13),
            new TrignoSensorInfo(202, "Quattro", new List<string> { "EMG 1" }, true, 4, 6, 8, 10, false, true, false, true, 12, 14),
        };

        Assert.True(manager.SaveSystemStateToStorage(sensors));

        Assert.Equal(sensors.Select(Fields), ((ISystemStateSerializer<TrignoSensorInfo>)serializer).Read().Select(Fields));
    }

    /// <summary>
    /// Read-only comes from the saved file (the caller cannot clear it) or from the caller; either
    /// way the store is neither created nor written.
    /// </summary>
    [Theory]
    [InlineData("{\"Version\":2,\"IsBaseMemoryEnabled\":true,\"IsBaseMemoryReadOnly\":true}", false)]
    [InlineData(null, true)]
    public void ReadOnlySettingStopsTheSave(string settingsFile, bool readOnly)
    {
        if (settingsFile != null)
        {
            File.WriteAllText(SettingsPath, settingsFile);
        }
        var serializer = new TrignoSystemStateSerializer(new DeviceSystemStateStorage<TrignoSensorInfoLocalMemory>(mDir, "centro-system-state.json"));
        var manager = new DeviceMemoryLocalStorageManager<TrignoSensorInfo>(serializer, new LocalMemory.LocalMemory(mDir, readOnly).Settings.Settings);

        Assert.False(manager.SaveSystemStateToStorage(new[] { new TrignoSensorInfo(101, "Avanti", new List<string>(), true, 3, 5, 7, 9, true, false, true, false) }));
        Assert.False(File.Exists(Path.Combine(mDir, "centro-system-state.json")));
    }

    /// <summary>
    /// The RF file starts empty, so its sensors come from system-state.json, which the program
    /// writes in the 2.0.1 layout (entry version 2): no selection flag or pair number, so those
    /// come back as true and -1.
    /// </summary>
    [Fact]
    public void EmptyRfFileFallsBackToSharedSystemState()
    {
        var settings = new LocalMemory.LocalMemory(mDir).Settings.Settings;
        var shared = new DeviceMemoryLocalStorageManager<TrignoSensorInfo>(new TrignoSystemStateSerializerDeprecated(
            new DeviceSystemStateStorage<TrignoSensorInfoLocalMemory_2_0_1>(mDir, "system-state.json")), settings);
        Assert.True(shared.SaveSystemStateToStorage(new[] { new TrignoSensorInfo(101, "Avanti", new List<string> { "EMG" }, false, 3, 5, 7, 9, true, false, true, false, 11, 13) }));

        var serializer = new TrignoSystemStateSerializer(new DeviceSystemStateStorage<TrignoSensorInfoLocalMemory>(mDir, "centro-system-state.json"));
        _ = new DeviceMemoryLocalStorageManager<TrignoSensorInfo>(serializer, settings);

        Assert.Equal(new[] { "101 Avanti EMG True 3 5 -1 9 True False True False 11 13" },
            ((ISystemStateSerializer<TrignoSensorInfo>)serializer).Read().Select(Fields));
    }

    private static string Fields(TrignoSensorInfo s) =>
        $"{s.SID} {s.Name} {string.Join("|", s.ChannelNames)} {s.IsSelected} {s.StickerNumber} {s.SlotNumber} {s.PairNumber} {s.Mode} {s.Dio_0} {s.Dio_1} {s.Dio_6} {s.qFlag} {s.SegmentNumber} {s.IndexNumber}";
}
