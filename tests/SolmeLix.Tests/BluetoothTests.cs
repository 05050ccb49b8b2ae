using System.Collections.Concurrent;
using Plugin.BLE.Abstractions.Contracts;
using SolmeLix.Components.TrignoBT;
using SolmeLix.EvrelixDevices;
using SolmeLix.Events;
using SolmeLix.Frames;
using SolmeLix.Utils.TrignoBt;
using Xunit;

namespace SolmeLix.Tests;

[Collection("Pipeline")]
public class BluetoothTests
{
    /// <summary>
    /// A notification frame: byte 0 = (length << 2) | (number >> 8), byte 1 = number & 0xFF,
    /// byte 2 = flags, the payload, then the checksum; length counts all of them.
    /// </summary>
    private static byte[] Frame(int number, byte flags, byte checksum, params byte[] payload)
    {
        var length = payload.Length + 4;
        return [(byte)((length << 2) | (number >> 8)), (byte)number, flags, .. payload, checksum];
    }

    private static List<BtFrame> Build(params byte[][] chunks)
    {
        var queue = new BlockingCollection<FwFrame>();
        var builder = new FrameBuilder(Guid.NewGuid(), queue);
        foreach (var chunk in chunks)
        {
            builder.ProcessChunk(chunk);
        }
        return queue.Cast<BtFrame>().ToList();
    }

    /// <summary>
    /// A queue that copies each frame's raw bytes at the moment the frame is added, as a consumer
    /// that takes it at once would read them.
    /// </summary>
    private class SeenOnAdd : ConcurrentQueue<FwFrame>, IProducerConsumerCollection<FwFrame>
    {
        public readonly List<byte[]> Added = [];

        bool IProducerConsumerCollection<FwFrame>.TryAdd(FwFrame item)
        {
            Added.Add([.. ((BtFrame)item).OriginalPacket]);
            Enqueue(item);
            return true;
        }
    }

    private class FakeDevice : IDevice
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name => "BT 1";
        public Task<IReadOnlyList<IService>> GetServicesAsync() => Task.FromResult<IReadOnlyList<IService>>([]);
    }

    /// <summary>
    /// No Bluetooth device is reachable here: the scan ends, finds nothing and both events fire once.
    /// </summary>
    [Fact]
    public async Task ScanOnTrignoBtFindsNothingAndCompletes()
    {
        using var test = new TestPipeline(SourceType.TRIGNO_BT);
        var pipelineDone = 0;
        var scans = new List<ComponentScanCompletedEventArgs>();
        test.Pipeline.PipelineScanCompleted += (s, e) => pipelineDone++;
        test.Pipeline.TrignoBtManager.ComponentScanComplete += (s, e) => scans.Add(e);

        Assert.True(await test.Pipeline.Scan());

        Assert.Equal(1, pipelineDone);
        Assert.Empty(Assert.Single(scans).Components);
    }

    /// <summary>
    /// Byte 0 arrives alone in one notification, the rest of the frame in the next.
    /// Sum 0x20+0x01+0x05+0x00+0x80+0xE8+0x83 = 0x211; 0x02+0x11 = 0x13; ^0xFF = 0xEC.
    /// </summary>
    [Fact]
    public void FrameBuilderJoinsAFrameWhoseHeaderIsSplit()
    {
        var bytes = Frame(1, 0x05, 0xEC, 0x00, 0x80, 0xE8, 0x83);

        var frame = Assert.Single(Build(bytes[..1], bytes[1..]));

        Assert.Equal(1u, frame.FrameNumber);
        Assert.Equal(0x05, frame.Flags);
        Assert.Equal(new byte[] { 0x00, 0x80, 0xE8, 0x83 }, frame.ByteBuff);
        Assert.True(frame.ValidChecksum);
        Assert.False(frame.DroppedFrame);
    }

    /// <summary>
    /// Each layout, with the chunk split after byte 1: the frame number comes whole, and the frame
    /// is queued with all its raw bytes, the checksum last. The later layouts have a length byte,
    /// a 16-bit number, flags, payload and checksum.
    /// </summary>
    [Fact]
    public void EachLayoutQueuesAWholeFrameFromSplitChunks()
    {
        byte[] r3 = [8, 0x00, 0x01, 0x05, 0x00, 0x80, 0xE8, 0x83];
        var layouts = new (Action<FrameBuilder, byte[]> Process, byte[] Bytes)[]
        {
            ((b, c) => b.ProcessChunk(c), Frame(1, 0x05, 0xEC, 0x00, 0x80, 0xE8, 0x83)),
            ((b, c) => b.ProcessChunkForR31(c), r3),
            ((b, c) => b.ProcessChunkForR3(c), r3),
        };
        foreach (var (process, bytes) in layouts)
        {
            var seen = new SeenOnAdd();
            var builder = new FrameBuilder(Guid.NewGuid(), new BlockingCollection<FwFrame>(seen));
            process(builder, bytes[..2]);
            process(builder, bytes[2..]);

            Assert.Equal(1u, Assert.Single(seen).FrameNumber);
            Assert.Equal(bytes, Assert.Single(seen.Added));
        }
    }

    /// <summary>
    /// Frame 1 then frame 0x102 (its high bits in byte 0): numbers 2 to 0x101 come as dropped
    /// placeholders, 258 frames in all.
    /// </summary>
    [Fact]
    public void SkippedFrameNumbersGiveDroppedPlaceholders()
    {
        var frames = Build([.. Frame(1, 0x05, 0xEC, 0x00, 0x80, 0xE8, 0x83), .. Frame(0x102, 0, 0x00, 0x00)]);

        Assert.Equal(258, frames.Count);
        Assert.Equal(Enumerable.Range(1, 258).Select(n => (uint)n), frames.Select(f => f.FrameNumber));
        Assert.All(frames.Skip(1).SkipLast(1), f => Assert.True(f.DroppedFrame && !f.ValidChecksum));
        Assert.False(frames[0].DroppedFrame);
        Assert.False(frames[^1].DroppedFrame);
    }

    /// <summary>
    /// Checksum: sum the bytes before it, fold the carry back in until one byte remains, invert.
    /// 0x20+0x01+0x05+0x00+0x80+0xE8+0x83 = 0x211; 0x02+0x11 = 0x13; ^0xFF = 0xEC.
    /// 0x18+0x01+0x00+0xFF+0xE7 = 0x1FF; 0x01+0xFF = 0x100; 0x01+0x00 = 0x01; ^0xFF = 0xFE.
    /// </summary>
    [Theory]
    [InlineData(0x05, "0080E883", 0xEC, true)]
    [InlineData(0x05, "0080E883", 0xED, false)]
    [InlineData(0x00, "FFE7", 0xFE, true)]
    public void ChecksumFoldsCarriesAndInverts(byte flags, string payload, byte checksum, bool valid)
    {
        var frame = Assert.Single(Build(Frame(1, flags, checksum, Convert.FromHexString(payload))));

        Assert.Equal(valid, frame.ValidChecksum);
    }

    /// <summary>
    /// 300 Hz over 0.01 s frames = 3 samples a frame. Payload 32768, 33768, 31768 (LE) gives
    /// (count - 32768) * 3.3 / 65535 / 150: 0, 1000 * 3.3 / 65535 / 150 = 3.3570e-4, -3.3570e-4.
    /// Frame 2 is missing, so its placeholder adds three lost samples.
    /// Checksums: frame 1 sums 0x2A8 -> 0xAA -> 0x55; frame 3 sums 0x2AA -> 0xAC -> 0x53.
    /// </summary>
    [Fact]
    public void SensorTurnsFramesIntoVoltsAndLostSamples()
    {
        byte[] payload = [0x00, 0x80, 0xE8, 0x83, 0x18, 0x7C];
        var sensor = new SensorTrignoBt(new FakeDevice())
        {
            DataSourceConfiguration = new TrignoBTConfig { SampleFrequency = 300, frameInterval = 0.01f }
        };
        sensor.LoadConfiguration();

        foreach (var frame in Build([.. Frame(1, 0, 0x55, payload), .. Frame(3, 0, 0x53, payload)]))
        {
            sensor.ParseFrames(frame);
        }

        var expected = new[] { 0, 3.3570e-4, -3.3570e-4, 0, 0, 0, 0, 3.3570e-4, -3.3570e-4 };
        Assert.Equal(expected, sensor.Chans[0].Samples, (a, b) => Math.Abs(a - b) < 1e-8);
        Assert.Equal(new[] { false, false, false, true, true, true, false, false, false }, sensor.Chans[0].LostFrameFlag);
    }
}
