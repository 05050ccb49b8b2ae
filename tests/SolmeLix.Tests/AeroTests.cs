using System.Diagnostics;
using System.Reflection;
using Aero;
using Aero.PipeLine;
using Aero.TrignoComms;
using SolmeLix.Components.Simulated;
using SolmeLix.Configurations.Component;
using SolmeLix.Configurations.DataSource;
using SolmeLix.DataConverters;
using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using Xunit;

namespace SolmeLix.Tests;

[Collection("Pipeline")]
public class AeroTests
{
    /// <summary>
    /// Runs the action with Console.Out captured and returns what it printed.
    /// </summary>
    private static string Printed(Action action)
    {
        var console = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return text.ToString();
    }

    private static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition() && clock.ElapsedMilliseconds < 5000)
        {
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }

    [Fact]
    public void ValidateBaseRefusesTheLicenceAndTheGatedCallsDoNothing()
    {
        var aero = new AeroPy();
        var licence = "<License><Type>Trial</Type><Expiration>2099-01-01T00:00:00Z</Expiration></License>";

        Assert.Equal("Error, product not licensed.", Assert.Throws<PipelineException>(() => aero.ValidateBase("key", licence)).Message);
        var printed = Printed(() =>
        {
            Assert.Null(aero.PairSensor());
            Assert.False(aero.SelectAllSensors());
            aero.SelectSensor(0);
            aero.Start();
        });
        Assert.Equal(4, printed.Split("Aero Error: Base not validated").Length - 1);
        Assert.Throws<PipelineException>(() => aero.SetTrigger(true, 1, true, true, 0));
    }

    [Fact]
    public void CreateTransformMapsRmsAndFallsBackToRaw()
    {
        var aero = new AeroPy();

        Assert.IsType<WindowedRMS>(aero.CreateTransform("RMS"));
        Assert.IsType<TransformRawData>(aero.CreateTransform("raw"));
        Assert.IsType<TransformRawData>(aero.CreateTransform("median"));
    }

    /// <summary>
    /// The numbers are the enum positions: Units 10 = Hz, ChannelTypes 2 = RMS; one with no
    /// member comes back as its number.
    /// </summary>
    [Fact]
    public void EnumStringsNameUnitsAndChannelTypes()
    {
        var aero = new AeroPy();

        Assert.Equal("Hz", aero.GetAPIUnitsEnumString(10));
        Assert.Equal("RMS", aero.GetAPIChannelTypeEnumString(2));
        Assert.Equal("99", aero.GetAPIUnitsEnumString(99));
    }

    /// <summary>
    /// Four channels at 12 kHz on the DSUB-15 port: range 0 is 10 V (input gain V1_8), range 3 is
    /// 0.1 V (V32); channels left unset keep gain V1, which names no analog range.
    /// </summary>
    [Fact]
    public void AnalogInputSettingsAreSetAndReported()
    {
        var aero = new AeroPy();
        aero.SetAnalogInputConfig(4, false);
        aero.SetAnalogInputChannel(1, "Force", 0);
        aero.SetAnalogInputChannel(4, "Knee", 3);

        var lines = aero.GetAnalogInputSettings().Split(Environment.NewLine);
        Assert.Equal("Current Analog Input Settings: FIRST_FOUR_CHANNELS_12kHz, Port: DSUB-15", lines[0]);
        Assert.Equal(" --- Channel 1: Name: Force, Range: 10 V", lines[1]);
        Assert.Equal(" --- Channel 2: Name: , Range: Unknown Range", lines[2]);
        Assert.Equal(" --- Channel 4: Name: Knee, Range: 0.1 V", lines[4]);
    }

    /// <summary>
    /// Refused: index 0 and an index past the 4 channels (indices are 1-based), analog range 4
    /// (ranges 0-3), microphone range 2 (ranges 0-1), and a count of 3 (counts are 0, 1, 2, 4, 6).
    /// </summary>
    [Theory]
    [InlineData(4, false, 0, 0)]
    [InlineData(4, false, 5, 0)]
    [InlineData(4, false, 1, 4)]
    [InlineData(1, true, 1, 2)]
    [InlineData(3, false, 1, 0)]
    public void AnalogInputChecksRefuseOutOfRangeValues(byte count, bool mic, byte index, byte range)
    {
        var aero = new AeroPy();

        Assert.Throws<PipelineException>(() =>
        {
            aero.SetAnalogInputConfig(count, mic);
            aero.SetAnalogInputChannel(index, "A", range);
        });
    }

    /// <summary>
    /// Enabled triggers take channels 1-4; trigger types are 0-3, enabled or not.
    /// </summary>
    [Theory]
    [InlineData(true, 0, 0)]
    [InlineData(true, 5, 1)]
    [InlineData(false, 1, 4)]
    public void SetTriggerRefusesChannelsAndTypesOutOfRange(bool enabled, byte channel, byte type)
    {
        using var test = new TestPipeline(SourceType.SIMULATED);

        Assert.Throws<PipelineException>(() => new DataLine(test.Pipeline).SetTrigger(enabled, channel, true, true, type));
    }

    private static TrignoTrigger Trigger(DataLine line, TRIGNO_TYPE type)
    {
        var create = typeof(DataLine).GetMethod("CreateInputConfig", BindingFlags.NonPublic | BindingFlags.Instance);
        return ((TrignoDsConfig)create.Invoke(line, new object[] { type })).Trigger;
    }

    /// <summary>
    /// A made trigger set: start input on channel 2 rising at 5 V, stop input on channel 2 falling
    /// at 3.3 V (one channel, opposite edges: a positive window), start output on channel 3 rising,
    /// stop output disabled, sync on channel 4 at 148 Hz (2 ms source, divider 2). Channels are
    /// stored 0-based; 5 V is voltage code 0.
    /// </summary>
    [Fact]
    public void DataLineBuildsTheInputConfigurationForEachReceiver()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var line = new DataLine(test.Pipeline);
        line.SetTrigger(true, 2, true, true, 0);
        line.SetTrigger(true, 2, false, false, 1);
        line.SetTrigger(true, 3, true, true, 2);
        line.SetTrigger(false, 0, true, true, 3);
        Assert.False(Trigger(line, TRIGNO_TYPE.CENTRO).BeaconSyncTrigger.IsEnabled);
        line.SetSyncOutput(true, 4, false, 148);

        var centro = Trigger(line, TRIGNO_TYPE.CENTRO);
        Assert.Equal(new InputTrigger(InputTrigger.InputTriggerType.WINDOW_POSITIVE_LOGIC, new TriggerChannelSettings(true, 1), new TriggerChannelSettings(false, 1)), centro.InTrigger);
        Assert.Equal(new OutputTrigger(OutputTrigger.OutputTriggerType.RISING_EDGE, new TriggerChannelSettings(true, 2)), centro.StartOutTrigger);
        Assert.Equal(new OutputTrigger(OutputTrigger.OutputTriggerType.DISABLED, new TriggerChannelSettings(true, 0), 10000), centro.StopOutTrigger);
        Assert.Equal(new BeaconSync(true, 2, new TriggerChannelSettings(false, 3)), centro.BeaconSyncTrigger);
        Assert.True(centro.StartTrig && centro.StopTrig && centro.OutputArmed);
        var station = Trigger(line, TRIGNO_TYPE.BASESTATION);
        Assert.True(station.StartTrig && station.StopTrig && station.OutputArmed);
        Assert.Equal(InputTrigger.InputTriggerType.DISABLED, station.InTrigger.Type);
        var lite = Trigger(line, TRIGNO_TYPE.LITE);
        Assert.False(lite.StartTrig || lite.StopTrig);

        // Sync output on the start input's channel 2 clashes before anything is applied.
        line.SetSyncOutput(true, 2, false, 148);
        Assert.Throws<PipelineException>(() => line.ConfigurePipeline(new List<TransformSet>(), TRIGNO_TYPE.CENTRO));
        Assert.Equal(Pipeline.ProcessState.Off, test.Pipeline.CurrentState);
    }

    /// <summary>
    /// Behind the licence gate, as after ValidateBase: a configuration that fails for want of an
    /// RF source reaches the caller and leaves the pipeline marked unconfigured.
    /// </summary>
    [Fact]
    public void ConfigureWithoutAnRfSourceFailsAndLeavesItUnconfigured()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var aero = new AeroBase { isValidated = true, pipelineConfigured = true };
        typeof(AeroBase).GetField("RFPipeline", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(aero, test.Pipeline);

        Printed(() => Assert.Throws<PipelineException>(() => aero.Configure(new List<int>(), new List<TransformSet>())));

        Assert.False(aero.pipelineConfigured);
    }

    /// <summary>
    /// Without an RF source the list counts no RF sensors rather than asking for the RF manager.
    /// </summary>
    [Fact]
    public void SensorListCountsNoRfSensorsWithoutAnRfSource()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var list = new SensorList();

        Assert.Equal(0, list.GetSensorCount());
        Assert.Empty(list.GetComponents());
    }

    /// <summary>
    /// Pairs with a negative time are dropped; getytdata sends the pairs to the YT buffer, else
    /// their values to the data buffer. A poll hands the lists over and leaves each key empty.
    /// FrameCount counts YT frames: 2 per event, 4 after two.
    /// </summary>
    [Fact]
    public void PollsSwapOutTheBuffersThatYtDataFills()
    {
        var aero = new AeroBase();
        var id = Guid.NewGuid();
        var frame = new Dictionary<Guid, List<(double, double)>> { [id] = new() { (-0.002, 5.1), (0.0, 5.3), (0.001, 5.5) } };
        var made = new YTDataReadyEventArgs(new[] { frame, frame });

        aero.getytdata = true;
        aero.CollectionDataReadyYT(null, made);
        Assert.True(aero.CheckYTDataQueue());
        Assert.Equal(new[] { (0.0, 5.3), (0.001, 5.5), (0.0, 5.3), (0.001, 5.5) }, aero.PollYTDataByString()[id.ToString()]);
        Assert.False(aero.CheckYTDataQueue());
        Assert.Empty(aero.PollYTData()[id]);

        aero.getytdata = false;
        aero.CollectionDataReadyYT(null, made);
        Assert.Equal(new[] { 5.3, 5.5, 5.3, 5.5 }, aero.PollData()[id]);
        Assert.Empty(aero.PollDataByString()[id.ToString()]);
        Assert.Equal(4, aero.FrameCount);
    }

    /// <summary>
    /// An AeroBase whose simulated pipeline is the test pipeline, where LoadDataSource puts the
    /// one AddPipeline made (that call is licence-checked).
    /// </summary>
    private static AeroBase SimAero(TestPipeline test)
    {
        var aero = new AeroBase();
        foreach (var (field, value) in new (string, object)[] { ("SimPipeline", test.Pipeline), ("TransformManager", test.Pipeline.TransformManager), ("SimPipeIdx", PipelineController.Instance.PipelineIds.IndexOf(test.Pipeline)) })
        {
            typeof(AeroBase).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(aero, value);
        }
        return aero;
    }

    /// <summary>
    /// Streams one added sensor, polls its samples and stops.
    /// </summary>
    [Fact]
    public void SimulatedSensorIsStreamedPolledAndStopped()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var aero = SimAero(test);
        foreach (var (name, handler) in new[] { ("CollectionDataReady", "CollectionDataReadySim"), ("CollectionComplete", "CollectionCompleteSim") })
        {
            var e = typeof(Pipeline).GetEvent(name);
            e.AddEventHandler(test.Pipeline, Delegate.CreateDelegate(e.EventHandlerType, aero, handler));
        }
        var sensor = new SensorSim(Guid.NewGuid()) { PairNumber = 1 };
        test.Pipeline.TrignoSimulatedManager.AddSimulatedChannel(new SimChanConfig { Name = "EMG" }, sensor);

        aero.AddSimComponent(sensor);
        aero.StreamSim();
        WaitFor(aero.CheckDataQueue);
        var samples = aero.PollData()[sensor.SimChannels[0].Id];
        aero.StopDataSim();
        WaitFor(aero.CheckStreamStatus);
        PortableIoc.Instance.Unregister<SimDsConfig>("");

        // Whole frames of 26 samples of a 1 V sine.
        Assert.NotEmpty(samples);
        Assert.Equal(0, samples.Count % 26);
        Assert.All(samples, v => Assert.InRange(v, -1, 1));
    }

    [Fact]
    public void SimDataOnAnOffPipelineScansArmsAndGivesTheConstants()
    {
        using var test = new TestPipeline(SourceType.SIMULATED);
        var aero = SimAero(test);
        var sensor = new SensorSim(Guid.NewGuid()) { PairNumber = 1 };
        aero.AddSimComponent(sensor);
        test.Pipeline.TrignoSimulatedManager.AddSimulatedChannel(new SimChanConfig { SignalType = Utils.Simulated.SignalType.Constant, ConstantValue = new List<object> { 4, 5 } }, sensor);
        Assert.Equal(Pipeline.ProcessState.Off, test.Pipeline.CurrentState);
        // A scan that takes its time: getSimData configures only once it has ended.
        test.Pipeline.PipelineScanCompleted += (s, e) => Thread.Sleep(300);

        var data = aero.getSimData();
        PortableIoc.Instance.Unregister<SimDsConfig>("");

        Assert.Equal(new[] { 4.0, 5 }, Assert.Single(data));
        Assert.Equal(Pipeline.ProcessState.Armed, test.Pipeline.CurrentState);
    }
}
