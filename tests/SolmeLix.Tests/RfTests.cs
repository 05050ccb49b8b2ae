using SolmeLix.Components.TrignoRf;
using SolmeLix.DataSources;
using SolmeLix.Utils;
using SolmeLix.Utils.MemorySerializer;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.Trigno.MemoryManager;
using Xunit;

namespace SolmeLix.Tests;

/// <summary>
/// Trigno RF sensors without a receiver: modes, frame parsing, firmware checks and the flash
/// record. ParseFrames reads TimeAlignmentUtility, hence the collection.
/// </summary>
[Collection("Pipeline")]
public class RfTests
{
    /// <summary>
    /// Counts a 16-bit offset-binary EMG sample gives at gain 150, in mV.
    /// </summary>
    private static double Emg(int counts) => counts * 3.3 / 65535 / 150 * 1000;

    /// <summary>
    /// An RF packet: a 4-byte header the builder skips, then the payload.
    /// </summary>
    private static byte[] Packet(byte[] payload, int start, int length) => new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(payload.Skip(start).Take(length)).ToArray();

    [Fact]
    public void SelectedSampleModeSetsTheChannels()
    {
        var sensor = new SensorTrignoAvanti(Guid.NewGuid());
        Assert.Equal(new[] { "EMG 1", "ACC X", "ACC Y", "ACC Z" }, sensor.TrignoChannels.Select(c => c.Name));

        sensor.SelectSampleMode(7);
        sensor.SelectSampleMode(48); // a Galileo mode: the Avanti keeps mode 7

        var chans = sensor.TrignoChannels;
        Assert.Equal(7, sensor.Configuration.SampleMode);
        Assert.Equal(new[] { "EMG 1", "ACC X", "ACC Y", "ACC Z", "GYRO X", "GYRO Y", "GYRO Z" }, chans.Select(c => c.Name));
        // 26 and 2 samples a 13.5 ms frame: 26 / 0.0135 = 1925.93 Hz, 2 / 0.0135 = 148.15 Hz
        Assert.Equal((26, 1925.93, Units.MILLIVOLTS), (chans[0].SamplesPerFrame, Math.Round(chans[0].SampleRate, 2), chans[0].Unit));
        Assert.Equal((2, 148.15, Units.G), (chans[3].SamplesPerFrame, Math.Round(chans[3].SampleRate, 2), chans[3].Unit));
        Assert.Equal((2, 148.15, Units.DEG_S), (chans[4].SamplesPerFrame, Math.Round(chans[4].SampleRate, 2), chans[4].Unit));

        sensor.SelectSampleMode("EMG (1926Hz), ACC 2g (148Hz)");
        Assert.Equal((3, 4), (sensor.Configuration.SampleMode, sensor.TrignoChannels.Count));
    }

    [Theory]
    [InlineData(TrignoSensorType.TEMPERATURE, Units.VOLTS)]
    [InlineData(TrignoSensorType.ANALOG_INPUT, Units.VOLTS)]
    [InlineData(TrignoSensorType.FSR, Units.Percentage)]
    [InlineData(TrignoSensorType.LOAD_CELL, Units.MILLIVOLTS)]
    public void AnalogModeTakesTheUnitOfTheSensorType(int type, Units unit)
    {
        var sensor = new SensorTrignoRf(Guid.NewGuid(), "", type);
        sensor.SelectSampleMode(47);

        Assert.Equal(unit, Assert.Single(sensor.TrignoChannels).Unit);
    }

    /// <summary>
    /// Mode 7, one packet of 76 bytes: EMG 26 x 16 bits (bytes 0-51), then ACC and GYRO, 2
    /// samples per axis, axes interleaved X Y Z X Y Z (bytes 52-63 and 64-75).
    /// </summary>
    [Fact]
    public void ParseFramesTurnsAFrameIntoScaledSamples()
    {
        var sensor = new SensorTrignoAvanti(Guid.NewGuid());
        sensor.SelectSampleMode(7);
        var payload = new byte[76];
        for (var i = 0; i < 76; i += 2)
            payload[i] = 0x80; // 0x8000 is zero
        payload[0] = 0x90; // EMG 0x9000 = +4096
        payload[2] = 0x70; // EMG 0x7000 = -4096
        payload[52] = 0xC0; // ACC X 0xC000 = +16384 = 1 g
        payload[54] = 0x40; // ACC Y 0x4000 = -1 g
        payload[58] = 0xA0; // ACC X second sample 0xA000 = 0.5 g
        payload[65] = 0x83; // GYRO X 0x8083 = +131 = 1 deg/s
        (payload[68], payload[69]) = (0x7F, 0x7D); // GYRO Z 0x7F7D = -131

        var hw = new TrignoRfDataSource.TrignoHwManager(1, 0);
        hw.AddConfiguration(sensor.Id, 5, sensor.Configuration.Attributes["Packets_per_Frame"], sensor.Configuration.Attributes["Data_Size"]);
        Assert.True(hw.AddData(5, 10, false, 0, 0, 0, uint.MaxValue, Packet(payload, 0, 76)));
        sensor.ParseFrames(hw.GetData(5));

        var chans = sensor.TrignoChannels;
        Assert.Equal(26, chans[0].Samples.Count);
        Assert.Equal(Emg(4096), chans[0].Samples[0], 9);
        Assert.Equal(Emg(-4096), chans[0].Samples[1], 9);
        Assert.Equal(0, chans[0].Samples[2]);
        Assert.Equal(new[] { 1.0, 0.5 }, chans[1].Samples);
        Assert.Equal(new[] { -1.0, 0 }, chans[2].Samples);
        Assert.Equal(new[] { 0.0, 0 }, chans[3].Samples);
        Assert.Equal(new[] { 1.0, 0 }, chans[4].Samples);
        Assert.Equal(new[] { -1.0, 0 }, chans[6].Samples);
    }

    /// <summary>
    /// Maize: 16 channels x 14 samples x 17 bits over 8 packets of 60 bytes, placed by the
    /// packet's place in the slot group whatever order they come in. A 17-bit sample is halved to
    /// 16 bits before scaling.
    /// </summary>
    [Fact]
    public void ParseFramesReadsSamplesAcrossByteAndPacketBoundaries()
    {
        var sensor = new SensorTrignoMaize(Guid.NewGuid());
        var payload = new byte[480];
        // bits 0-16 = 0x12003, bits 17-33 = 0x0E002: 1001 0000 | 0000 0001 | 1 0111000 | 0000 0000 | 10
        new byte[] { 0x90, 0x01, 0xB8, 0x00, 0x80 }.CopyTo(payload, 0);
        // channel 16, sample 14 sits at bits 238 * 15 + 17 * 13 = 3791 (byte 473, bit 7) to 3807: 0x1FFFF
        new byte[] { 0x01, 0xFF, 0xFF }.CopyTo(payload, 473);

        var hw = new TrignoRfDataSource.TrignoHwManager(1, 0);
        hw.AddConfiguration(sensor.Id, 2, 8, 60); // slot group 2, 6, ..., 30
        for (var slot = 30; slot > 2; slot -= 4)
            Assert.False(hw.AddData(slot, 10, false, 0, 0, 0, uint.MaxValue, Packet(payload, (slot - 2) / 4 * 60, 60)));
        Assert.True(hw.AddData(2, 10, false, 0, 0, 0, uint.MaxValue, Packet(payload, 0, 60)));
        sensor.ParseFrames(hw.GetData(2));

        var chans = sensor.TrignoChannels;
        // 0x12003 >> 1 = 0x9001 = +4097, 0x0E002 >> 1 = 0x7001 = -4095, 0x1FFFF >> 1 = 0xFFFF = +32767
        Assert.Equal(Emg(4097), chans[0].Samples[0], 9);
        Assert.Equal(Emg(-4095), chans[0].Samples[1], 9);
        Assert.Equal(14, chans[15].Samples.Count);
        Assert.Equal(Emg(32767), chans[15].Samples[13], 9);
    }

    [Theory]
    [InlineData("40-44", "40-44", true)]
    [InlineData("40-44", "40-4A", true)] // minors are hex: 0x4A > 0x44
    [InlineData("40-44", "40-43", false)]
    [InlineData("40-44", "41-50", false)] // another major never counts as current
    [InlineData("29-19 | 15-06 | 08-06 | 20-08", "29-19 | 15-05 | 08-06 | 20-08 | 01-00", false)] // each part by position
    [InlineData("29-19 | 15-06 | 08-06 | 20-08", "29-19|15-06|08-07|20-08|00-00", true)] // parts past latest's are not compared
    public void FirmwareIsCurrentWhenEachPartHasTheMajorAndAtLeastTheMinor(string latest, string test, bool current)
    {
        Assert.Equal(current, FirmwareVersions.CheckOutOfDateFirmware(latest, test));
    }

    [Theory]
    [InlineData("29-19 | 15-06 | 08-06 | 20-08 | 01-00", true)]
    [InlineData("29-19 | 15-06 | 08-06 | 20-08 | 00-01", true)]
    [InlineData("29-19 | 15-06 | 08-06 | 20-08 | 00-00", false)]
    public void AnalogOutNeedsANonZeroFifthPart(string test, bool compatible)
    {
        Assert.Equal(compatible, FirmwareVersions.CheckAnalogOutCompatible(test));
    }

    /// <summary>
    /// A flash segment holds four 8-byte records; a zero SID is an empty record. The quarantine
    /// flag handed back is set when any record is quarantined.
    /// </summary>
    [Fact]
    public void FlashRecordsRoundTripThroughTheirBytes()
    {
        var serializer = new TrignoSensorFlashMemorySerializer();
        var first = new TrignoSensorMemoryEntry(0xABCDEF, "", null, true, 2, 1, 200, 31, 0, 2047, true, false, true, true);
        var second = new TrignoSensorMemoryEntry(1, "", null, true, 2, 2, 0, 0, 0, 0, false, true, false, false);

        // SID high byte first, sticker, slot 31 << 3 | mode bits 8-10 (7) = 0xFF, mode low byte,
        // 0, flags DIO_0 8 + DIO_1 4 + DIO_6 2 + quarantine 1
        Assert.Equal(new byte[] { 0xAB, 0xCD, 0xEF, 200, 0xFF, 0xFF, 0, 0x0B }, serializer.ConvertToBytes(first));
        Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 0, 0, 0x04 }, serializer.ConvertToBytes(second));

        var segment = new byte[32];
        serializer.ConvertToBytes(first).CopyTo(segment, 8);
        serializer.ConvertToBytes(second).CopyTo(segment, 16);
        var quarantined = false;
        var entries = serializer.ConvertToMemoryEntries(segment, 2, ref quarantined).Cast<TrignoSensorMemoryEntry>().ToArray();

        Assert.True(quarantined);
        Assert.Null(entries[0]);
        Assert.Null(entries[3]);
        foreach (var (sent, read) in new[] { (first, entries[1]), (second, entries[2]) })
            Assert.Equal((sent.SID, sent.SegmentNumber, sent.IndexNumber, sent.StickerNumber, sent.SlotNumber, sent.Mode, sent.DIO_0, sent.DIO_1, sent.DIO_6, sent.QuarantineFlag),
                (read.SID, read.SegmentNumber, read.IndexNumber, read.StickerNumber, read.SlotNumber, read.Mode, read.DIO_0, read.DIO_1, read.DIO_6, read.QuarantineFlag));
    }
}
