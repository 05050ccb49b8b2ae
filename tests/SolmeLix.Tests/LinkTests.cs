using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Aero;
using Aero.TrignoComms;
using SolmeLix.Components;
using SolmeLix.Components.TrignoLink;
using SolmeLix.DataSources;
using SolmeLix.EvrelixDevices;
using SolmeLix.Frames;
using SolmeLix.Utils.MemorySerializer;
using SolmeLix.Utils.Trigno.MemoryManager;
using Xunit;

namespace SolmeLix.Tests;

[Collection("Pipeline")]
public class LinkTests
{
    private static TrignoFrame Frame(Guid id, params byte[] data)
    {
        return new TrignoFrame(id, 1, 0, 1, 0, 1, false, SourceType.TRIGNO_LINK, data);
    }

    /// <summary>
    /// Runs action under a culture that writes 1.000,5 for one thousand and a half.
    /// </summary>
    private static void WithCommaDecimals(Action action)
    {
        var culture = CultureInfo.CurrentCulture;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
        CultureInfo.CurrentCulture = comma;
        try
        {
            action();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Puts an RF source with no sensors and a Link source holding one sensor into the test
    /// pipeline (neither opens a device), then makes the SensorList that reads them.
    /// </summary>
    private static SensorList ListWith(TestPipeline test, Component sensor)
    {
        var rf = (DataSource)RuntimeHelpers.GetUninitializedObject(typeof(TrignoRfDataSource));
        var link = (DataSource)RuntimeHelpers.GetUninitializedObject(typeof(TrignoLinkDataSource));
        rf.ComponentRegistry = new ConcurrentDictionary<Guid, Component>();
        link.ComponentRegistry = new ConcurrentDictionary<Guid, Component>() { [sensor.Id] = sensor };
        test.Pipeline.mDataSources[SourceType.TRIGNO_RF] = rf;
        test.Pipeline.mDataSources[SourceType.TRIGNO_LINK] = link;
        return new SensorList();
    }

    [Fact]
    public void GetLinkDeviceNamesListsTheAntAndBleNames()
    {
        var aero = new AeroPy();

        Assert.Equal(new[] { "Bike Ergometer", "Moxy", "Heart Rate", "Speed & Cadence", "Cadence", "Speed" }, aero.GetLinkDeviceNames(true));
        Assert.Equal(new[] { "Moxy", "Dynamometer", "VO2", "Heart Rate Strap", "Speed & Cadence", "Cadence", "Speed" }, aero.GetLinkDeviceNames(false));
    }

    /// <summary>
    /// Heart rate is the last byte of a data page; page 0x50 is dropped and page 0x52 only sets
    /// the battery status from bits 4-6 of the last byte: 0x30 -> 3 = Ok.
    /// </summary>
    [Fact]
    public void AntHeartRateStrapTurnsPagesIntoBpmAndBatteryStatus()
    {
        var id = Guid.NewGuid();
        var strap = new SensorTrignoLinkANT(id, 0x78, 1234, 0, 60);

        strap.ParseFrames(Frame(id, 0x04, 0, 0, 0, 0, 0, 0, 72));
        strap.ParseFrames(Frame(id, 0x50, 0, 0, 0, 0, 0, 0, 99));
        strap.ParseFrames(Frame(id, 0x52, 0, 0, 0, 0, 0, 0, 0x30));

        Assert.Equal(new double[] { 72 }, Assert.Single(strap.Chans).Samples);
        Assert.Equal(TrignoLinkProperties.AntBatteryStatus.Ok, strap.Properties.mBatteryStatus);
    }

    /// <summary>
    /// The first 0x12 page only seeds the counters. The second: 2 events, crank period 0x0800 =
    /// 2048 ticks = 1 s, torque 0x0280 = 640 / 32 = 20 Nm over 2 events = 10 Nm; cadence
    /// 60 * 2 / 1 = 120 rpm, angular velocity 2 pi * 2 / 1 = 4 pi rad/s, power 4 pi * 10 W.
    /// </summary>
    [Fact]
    public void AntBikePowerWorksFromTheDeltasOfTwoPages()
    {
        var id = Guid.NewGuid();
        var bike = new SensorTrignoLinkANT(id, 0x0B, 1234, 0, 60);

        bike.ParseFrames(Frame(id, 0x12, 10, 0, 0, 0x00, 0x00, 0x00, 0x00));
        Assert.Empty(bike.Chans[0].Samples);
        bike.ParseFrames(Frame(id, 0x12, 12, 0, 0, 0x00, 0x08, 0x80, 0x02));

        Assert.Equal(new double[] { 120 }, bike.Chans[0].Samples);
        Assert.Equal(4 * Math.PI, Assert.Single(bike.Chans[1].Samples), 9);
        Assert.Equal(new double[] { 10 }, bike.Chans[2].Samples);
        Assert.Equal(40 * Math.PI, Assert.Single(bike.Chans[3].Samples), 9);
    }

    /// <summary>
    /// Event time (1/1024 s) and revolutions, both 16 bits, wrap together: 65000 -> 488 is 1024
    /// ticks and 65535 -> 1 is 2 revolutions, so a 2.1 m wheel goes 4.2 m/s. A repeated event
    /// time gives no speed; the next second, 2 more revolutions, gives 4.2 m/s again.
    /// </summary>
    [Fact]
    public void AntSpeedSensorWorksAcrossTheCounterWraps()
    {
        var id = Guid.NewGuid();
        var wheel = new SensorTrignoLinkANT(id, 0x7B, 1234, 0, 60);
        wheel.UserDefinedFields["Circumference"] = 2.1;
        wheel.LoadConfiguration();

        wheel.ParseFrames(Frame(id, 0, 0, 0, 0, 0xE8, 0xFD, 0xFF, 0xFF));
        wheel.ParseFrames(Frame(id, 0, 0, 0, 0, 0xE8, 0x01, 0x01, 0x00));
        wheel.ParseFrames(Frame(id, 0, 0, 0, 0, 0xE8, 0x01, 0x01, 0x00));
        wheel.ParseFrames(Frame(id, 0, 0, 0, 0, 0xE8, 0x05, 0x03, 0x00));

        Assert.Equal(new[] { 4.2, 4.2 }, wheel.Chans[0].Samples.Select(v => Math.Round(v, 9)));
        Assert.Equal(new[] { 4.2, 4.2, 8.4 }, wheel.Chans[1].Samples.Select(v => Math.Round(v, 9)));
    }

    /// <summary>
    /// Temperatures come in hundredths, little-endian: 0x0E80 = 3712 is 37.12 C, 0x0D80 = 3456
    /// is 34.56 C. The dynamometer's text reading has a decimal point whatever the culture:
    /// 100.5 lb x 0.45359237 = 45.59 kg. The Avanti's EMG channel follows its default mode, 40
    /// samples each 1.25 x 24 ms: 1333.3 Hz, or 18 whole samples in a 13.5 ms frame, 1333.33 Hz.
    /// </summary>
    [Fact]
    public void BleSensorsKeepTheDecimalsOfTheirReadings()
    {
        var id = Guid.NewGuid();
        var core = new SensorTrignoLinkBT(id, 13, 0xA1B2C3D4E5F6, 0, 60);
        core.ParseFrames(Frame(id, 0, 0x80, 0x0E, 0x80, 0x0D));
        Assert.Equal((37.12, 34.56), (Assert.Single(core.Chans[0].Samples), Assert.Single(core.Chans[1].Samples)));

        var dynamometer = new SensorTrignoLinkBT(id, 2, 0xA1B2C3D4E5F6, 0, 60);
        WithCommaDecimals(() => dynamometer.ParseFrames(Frame(id, Encoding.ASCII.GetBytes("Val 0,100.5"))));
        Assert.Equal(45.59, Assert.Single(dynamometer.Chans[0].Samples), 5);

        var emg = Assert.Single(new SensorTrignoLinkAvanti(id, 12, 0xA1B2C3D4E5F6, 0, 60).Chans);
        Assert.Equal(1333.33, Math.Round(emg.SampleRate, 2));
    }

    /// <summary>
    /// Two samples of length 6 (timestamp 100, then 200) with only 2 body bytes of the second in
    /// the first count = 12 bytes; the rest of the buffer is past count. The leftover keeps its
    /// header and lacks 6 - 2 = 4 bytes; joined with the next 4 bytes and its header skipped, as
    /// the Link source does, it gives timestamp 200.
    /// </summary>
    [Fact]
    public void MoticonSplitSampleIsCompletedFromTheNextPacket()
    {
        byte[] data = [6, 0, 100, 0, 0, 0, 0xAA, 0xBB, 6, 0, 200, 0, 0xEE, 0xEE];

        var (samples, incomplete, missing) = SensorTrignoLinkMoticon.PartitionData(data, 12);

        Assert.Equal(new byte[] { 100, 0, 0, 0, 0xAA, 0xBB }, Assert.Single(samples));
        Assert.Equal(100, SensorTrignoLinkMoticon.RipTimestamp(samples[0]));
        Assert.Equal(new byte[] { 6, 0, 200, 0 }, incomplete);
        Assert.Equal(4, missing);
        byte[] joined = [.. incomplete, 0, 0, 0xCC, 0xDD];
        Assert.Equal(200, SensorTrignoLinkMoticon.RipTimestamp(joined[2..]));
    }

    /// <summary>
    /// A record is the 24-bit SID high byte first, then the type byte (bit 7 = BLE) and the data
    /// byte (bit 7 = locked, low bits = mode). Read back from slot 1 of segment 3, the entry keeps
    /// them all, and the manager hands on the type without the BLE bit.
    /// </summary>
    [Theory]
    [InlineData(true, 5, true, 3, 0x85, 0x83)]
    [InlineData(false, 0x78, false, 0x34, 0x78, 0x34)]
    public void LinkMemoryEntryRoundTripsThroughItsBytes(bool isBle, byte type, bool isLocked, byte mode, byte typeByte, byte dataByte)
    {
        var serializer = new LinkFlashMemorySerializer();
        var bytes = serializer.ConvertToBytes(new LinkSensorMemoryEntry(0x123456, "S", null, true, 3, 1, isBle, type, isLocked, mode));
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56, typeByte, dataByte, 0, 0, 0 }, bytes);

        var segment = new byte[32];
        bytes.CopyTo(segment, 8);
        var q = false;
        var entries = serializer.ConvertToMemoryEntries(segment, 3, ref q);

        Assert.Null(entries[0]);
        var entry = (LinkSensorMemoryEntry)entries[1];
        Assert.Equal((0x123456, 3, 1), (entry.SID, entry.SegmentNumber, entry.IndexNumber));
        Assert.Equal((isBle, typeByte, isLocked, mode), (entry.IsBLE, entry.DeviceType, entry.IsLocked, entry.Mode));

        var manager = new LinkSensorMemoryManager(false);
        manager.MemoryComponentInformation[7] = new Dictionary<int, MemoryEntry> { [entry.SID] = entry };
        var info = Assert.Single(manager.RetrieveComponentInformation(7));
        Assert.Equal((0x123456, isBle, type, isLocked, mode), (info.SID, info.IsBLE, info.DeviceType, info.IsLocked, info.Mode));
    }

    /// <summary>
    /// Moxy modes are the UPDATE_TYPE names, matched with case: "fast" is refused, "FAST" = 1 is
    /// kept as the link mode byte.
    /// </summary>
    [Fact]
    public void SetSampleModeParsesMoxyUpdateType()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var moxy = new SensorTrignoLinkMoxyBT(Guid.NewGuid(), 7, 1, 0xA1B2C3D4E5F6, 0, 60);
        var list = ListWith(test, moxy);

        list.setSampleMode(0, "fast");
        Assert.Equal(SensorTrignoLinkMoxyBT.UPDATE_TYPE.NORMAL, moxy.UpdateType);
        list.setSampleMode(0, "FAST");
        Assert.Equal(SensorTrignoLinkMoxyBT.UPDATE_TYPE.FAST, moxy.UpdateType);
        Assert.Equal(1, moxy.LinkMode);
    }

    /// <summary>
    /// All four VO2 parts are set together; link mode packs mask EXTRA_SMALL (1) in bits 4-6 and
    /// vent LARGE (2) in bits 0-2: 0x12. The weight has a decimal point in any culture. One unknown
    /// part ("Huge") changes nothing.
    /// </summary>
    [Fact]
    public void SetSampleModeParsesVo2Settings()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var vo2 = new SensorTrignoLinkVO2(Guid.NewGuid(), 4, 0xA1B2C3D4E5F6, 0, 60);
        var list = ListWith(test, vo2);

        WithCommaDecimals(() => list.setSampleMode(0, "calibration = 2 L; mask = Extra Small; vent = Large; weight = 70.5"));
        list.setSampleMode(0, "calibration = 5 L; mask = Huge; vent = Medium; weight = 80");

        Assert.Equal(SensorTrignoLinkVO2.CALIBRATION_VOLUME._2_LITER, vo2.CalibrationVolume);
        Assert.Equal(SensorTrignoLinkVO2.MASK_SIZE.EXTRA_SMALL, vo2.MaskSize);
        Assert.Equal(SensorTrignoLinkVO2.VENT_SIZE.LARGE, vo2.VentSize);
        Assert.Equal(70.5f, vo2.Weight);
        Assert.Equal(0x12, vo2.LinkMode);
    }
}
