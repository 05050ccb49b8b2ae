using Aero.PipeLine;
using SolmeLix.Components.Simulated;
using SolmeLix.Configurations.Component;
using SolmeLix.Configurations.DataSource;
using SolmeLix.DataConverters;
using SolmeLix.Events;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;
using Xunit;

namespace SolmeLix.Tests;

/// <summary>
/// The simulated source through whole pipeline runs. Frames are 13.5 ms; the consumer counts
/// 0.0135 s a batch of one frame and ends at the first frame after the count passes RunTime.
/// </summary>
[Collection("Pipeline")]
public class SimulatedTests
{
    /// <summary>
    /// Two samples a frame of a constant: 2 / 0.0135 = 148.15 Hz.
    /// </summary>
    private static SimChanConfig Constant(double value) => new SimChanConfig { SignalType = SignalType.Constant, SamplesPerFrame = 2, ConstantValue = new List<object> { value } };

    [Fact]
    public async Task RunDeliversEveryChannelEndsArmedAndRunsAgainAfterDisarm()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var p = test.Pipeline;
        // A second sensor, made by AddSimulatedChannel itself.
        Assert.True(p.TrignoSimulatedManager.AddSimulatedChannel(Constant(-1)));
        // 27 samples a frame is 27 / 0.0135 = 2000 Hz: a 500 Hz sine has 4 samples a period.
        // 0.2 s / 13.5 ms = 14.8, so 15 frames; the consumer's count, 15 × 0.0135 s, stays below RunTime.
        var sensor = await Arm(p, new SimDsConfig { SimulationTime = 0.2 }, new SimChanConfig { SamplesPerFrame = 27, Frequency = 500, Amplitude = 2 }, Constant(2.5));
        p.RunTime = 1;

        void Check((List<string> Log, List<FrameData> Frames, CollectionCompleteEvent Done) run)
        {
            Assert.Equal(new[] { "Started" }.Concat(Enumerable.Repeat("Data", 15)).Append("Complete"), run.Log);
            Assert.Equal(Enumerable.Range(0, 15).Select(k => (uint)k), run.Frames.Select(f => f.FrameNumber));
            foreach (var f in run.Frames)
            {
                Assert.Equal(2, f.SensorData.Length);
                var a = f.SensorData.Single(s => s.Id == sensor.Id).ChannelData;
                // Sample n = 27k + i of 2 sin(2π · 500 · n / 2000) = 2 sin(πn / 2): 0, 2, 0, -2 by n mod 4.
                Assert.Equal(Enumerable.Range(0, 27).Select(i => new[] { 0.0, 2, 0, -2 }[(27 * (int)f.FrameNumber + i) % 4]), a[0].Data.Select(v => Math.Round(v, 9)));
                Assert.Equal(new[] { 2.5, 2.5 }, a[1].Data);
                Assert.Equal(new[] { -1.0, -1 }, f.SensorData.Single(s => s.Id != sensor.Id).ChannelData.Single().Data);
            }
            Assert.True(run.Done.CollectionSuccessful);
            Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);
        }

        Check(await Run(p));

        Assert.True(await p.DisarmPipeline());
        Assert.Equal(Pipeline.ProcessState.Connected, p.CurrentState);
        // The source ends after frame 14; the second run starts its signals again at sample 0.
        await Arm(p, new SimDsConfig { SimulationTime = 0.2 });
        Check(await Run(p));
    }

    [Fact]
    public async Task UserStopEndsTheRunAndTheNextRunEndsByItsRunTime()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var p = test.Pipeline;
        Assert.True(p.TrignoSimulatedManager.AddSimulatedChannel(Constant(-0.75)));
        var repeating = new SimChanConfig { SignalType = SignalType.UserDefined, SamplesPerFrame = 3, ConstantValue = new List<object> { 1, 2.5, -4 } };
        await Arm(p, new SimDsConfig(), Constant(1), repeating);
        p.RunTime = 10;

        // Stopped from the handler after frame 5. Run waits 5 s at most, so the 10 s run can
        // only have ended by the Stop.
        Task<bool> stopping = null;
        EventHandler<ComponentDataReadyEventArgs> stop = (s, e) =>
        {
            if (e.Data.Any(f => f.FrameNumber == 5))
                stopping = p.Stop();
        };
        p.CollectionDataReady += stop;
        var stopped = await Run(p);
        p.CollectionDataReady -= stop;
        Assert.True(await stopping);
        Assert.True(stopped.Done.CollectionSuccessful);
        Assert.Equal(Enumerable.Range(0, stopped.Frames.Count).Select(k => (uint)k), stopped.Frames.Select(f => f.FrameNumber));
        // Every frame, the last ones after the Stop too, holds both sensors' samples whole.
        Assert.All(stopped.Frames, f => Assert.Equal(new[] { 2, 2, 3 }, f.SensorData.SelectMany(d => d.ChannelData).Select(c => c.Data.Count).Order()));
        Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);

        // 14 batches count 0.189 s, 15 count 0.2025 s > 0.2.
        p.RunTime = 0.2;
        var timed = await Run(p);
        Assert.True(timed.Done.CollectionSuccessful);
        Assert.Equal(15, timed.Frames.Count);
    }

    [Fact]
    public async Task SimLineArmsAnShpfRunThatEndsAtTheFileEnd()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var p = test.Pipeline;
        var path = Path.Combine(test.Dir, "run.shpf");
        WriteShpf(path, 2, 3, 5);
        // The file has channels 0 and 1: channel 2 is refused and leaves no sensor behind.
        Assert.False(p.TrignoSimulatedManager.AddSimulatedChannel(new SimChanConfig { SignalType = SignalType.SHPF, ShpfPath = path, ShpfChannel = 2 }));
        Assert.True(p.TrignoSimulatedManager.AddSimulatedChannel(new SimChanConfig { SignalType = SignalType.SHPF, ShpfPath = path, ShpfChannel = 1 }));
        Assert.True(await p.Scan());
        Assert.Single(p.TrignoSimulatedManager.Components);

        Assert.True(new SimLine(p.TransformManager, p, PipelineController.Instance.PipelineIds.IndexOf(p)).ConfigurePipeline());
        PortableIoc.Instance.Unregister<SimDsConfig>("");
        Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);
        Assert.Equal(0.0675, p.RunTime); // 5 frames × 13.5 ms

        var run = await Run(p);
        Assert.True(run.Done.CollectionSuccessful);
        // Frame k of file channel 1: 100 + 10k + j.
        Assert.Equal(Enumerable.Range(0, 5).Select(k => Enumerable.Range(0, 3).Select(j => 100.0 + 10 * k + j)), run.Frames.Select(f => f.SensorData.Single().ChannelData.Single().Data));
        Assert.Equal(new[] { true, false, false, false, false }, run.Frames.Select(f => f.IsStartFrame));
        Assert.Equal(new[] { false, false, false, false, true }, run.Frames.Select(f => f.IsStopFrame));
        Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);
    }

    [Fact]
    public async Task StaticEventsArriveWithTheirFrame()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var p = test.Pipeline;
        var marker = new EventData(Guid.NewGuid(), 500);
        p.TrignoSimulatedManager.AddStaticEvent(2, marker);
        // 0.054 s / 13.5 ms = 4 frames.
        await Arm(p, new SimDsConfig { SimulationTime = 0.054 }, Constant(1));
        p.RunTime = 1;

        var run = await Run(p);
        Assert.Equal(new[] { 0, 0, 1, 0 }, run.Frames.Select(f => f.EventMarkers.Length));
        Assert.Same(marker, run.Frames[2].EventMarkers[0]);
    }

    [Fact]
    public async Task LiveConverterGivesTimesAtTheSamplingPeriod()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var p = test.Pipeline;
        // 0.027 s / 13.5 ms = 2 frames.
        await Arm(p, new SimDsConfig { SimulationTime = 0.027 }, Constant(1.5));
        p.RunTime = 1;
        var yt = new List<(double, double)>();
        new LiveDataYTConverter(p).DataReady += (s, e) => yt.AddRange(e.YTData.SelectMany(d => d.Values.Single()));

        await Run(p);
        // Period 0.0135 / 2 = 0.00675 s; frame k starts at k × 0.0135 s.
        Assert.Equal(new[] { (0.0, 1.5), (0.00675, 1.5), (0.0135, 1.5), (0.02025, 1.5) }, yt);
    }

    /// <summary>
    /// 8 samples at 8 Hz of a 2 Hz signal of amplitude 2: position in the period 0, ¼, ½, ¾, twice.
    /// </summary>
    [Theory]
    [InlineData(SignalType.Square, 0, false, 0, new[] { 2.0, 2, -2, -2, 2, 2, -2, -2 })]
    [InlineData(SignalType.Triangle, 0, false, 0, new[] { -2.0, 0, 2, 0, -2, 0, 2, 0 })]
    [InlineData(SignalType.Sawtooth, 0, false, 0, new[] { -2.0, -1, 0, 1, -2, -1, 0, 1 })]
    [InlineData(SignalType.Pulse, 0, false, 0, new[] { 2.0, 0, 0, 0, 2, 0, 0, 0 })]
    [InlineData(SignalType.UserDefined, 0, false, 0, new[] { 1.0, 2, 3, 1, 2, 3, 1, 2 })]
    // Phase π/2 turns the sine into 2 cos; inverted, then offset by 1.
    [InlineData(SignalType.Sine, Math.PI / 2, true, 1, new[] { -1.0, 1, 3, 1, -1, 1, 3, 1 })]
    public void SignalKindsFollowTheirRules(SignalType kind, double phase, bool invert, double offset, double[] expected)
    {
        var generator = new SignalGenerator { SignalType = kind, Frequency = 2, Amplitude = 2, Phase = phase, Invert = invert, Offset = offset, Constants = new List<object> { 1, 2, 3 } };

        var samples = generator.Generate(3, 8).Concat(generator.Generate(5, 8));

        Assert.Equal(expected, samples.Select(v => Math.Round(v, 9)));
    }

    /// <summary>
    /// Adds a sensor with the given channels (with none, no sensor), scans, configures the
    /// simulated source and arms with the raw transforms, one frame a batch.
    /// </summary>
    private static async Task<SensorSim> Arm(Pipeline p, SimDsConfig config, params SimChanConfig[] channels)
    {
        var sensor = new SensorSim(Guid.NewGuid()) { PairNumber = 1 };
        if (channels.Length > 0)
        {
            p.TrignoSimulatedManager.AddComponent(sensor);
            foreach (var c in channels)
            {
                Assert.True(p.TrignoSimulatedManager.AddSimulatedChannel(c, sensor));
            }
        }
        Assert.True(await p.Scan());
        PipelineController.Instance.SetFrameThroughput(1);
        Assert.True(p.ApplyInputConfigurations(config));
        Assert.True(p.ApplyOutputConfigurations(new TransformConnector(p).SetupTransforms(new List<TransformSet>())));
        Assert.Equal(Pipeline.ProcessState.Armed, p.CurrentState);
        return sensor;
    }

    /// <summary>
    /// Starts a run and waits up to 5 s for the end: the events in order, the frames and the
    /// completion.
    /// </summary>
    private static async Task<(List<string> Log, List<FrameData> Frames, CollectionCompleteEvent Done)> Run(Pipeline p)
    {
        var log = new List<string>();
        var frames = new List<FrameData>();
        var done = new TaskCompletionSource<CollectionCompleteEvent>();
        EventHandler<CollectionStartedEvent> started = (s, e) => log.Add("Started");
        EventHandler<ComponentDataReadyEventArgs> data = (s, e) => { log.Add("Data"); frames.AddRange(e.Data); };
        EventHandler<CollectionCompleteEvent> complete = (s, e) => { log.Add("Complete"); done.SetResult(e); };
        p.CollectionStarted += started;
        p.CollectionDataReady += data;
        p.CollectionComplete += complete;

        Assert.True(await p.Start());
        var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));

        p.CollectionStarted -= started;
        p.CollectionDataReady -= data;
        p.CollectionComplete -= complete;
        return (log, frames, result);
    }

    /// <summary>
    /// A version-2 SHPF file of Double channels of one width (the layout ShpfDataSim parses);
    /// sample j of frame k on channel c is 100c + 10k + j.
    /// </summary>
    private static void WriteShpf(string path, int channels, int width, int frames)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write(new byte[] { 0, 0x51, 0x36, 0 }); // marker, processor
        w.Write(new byte[16]); // software id and version
        w.Write(channels);
        w.Write(width);
        w.Write(0); // header size
        w.Write(2L); // version
        w.Write(new byte[40]); // test, set, rep, subject and operator ids
        w.Write(frames);
        w.Write(new byte[8 + 2]); // header string lengths; the parameter block's first 2 bytes
        w.Write(channels);
        w.Write(channels);
        w.Write(width);
        for (var c = 0; c < channels; c++)
        {
            w.Write(new byte[97]); // size, index, source, sid, number, gains, offsets, range, rates, count, flags, time channel, increment
            w.Write(width);
            w.Write(new byte[] { 0, 4, 0, 0, 0, 0, 0, 0 }); // HPF type, Double, then no name, unit or other strings
        }
        for (var k = 0; k < frames; k++)
        {
            for (var c = 0; c < channels; c++)
            {
                for (var j = 0; j < width; j++)
                {
                    w.Write(100.0 * c + 10 * k + j);
                }
            }
        }
    }
}
