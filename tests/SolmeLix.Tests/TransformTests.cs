using Signals.Features;
using Signals.Filters;
using Signals.Utilities;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Configurations;
using SolmeLix.DataConverters;
using SolmeLix.DataConverters.Models;
using SolmeLix.Exceptions;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Functions;
using Xunit;
using static SolmeLix.Transforms.TransformThreshold;

namespace SolmeLix.Tests;

/// <summary>
/// Each transform on made samples, run as the pipeline runs it (TransformManager frame by frame)
/// or offline through StaticTransform. GetTransformFrames reads TimeAlignmentUtility, hence the
/// collection.
/// </summary>
[Collection("Pipeline")]
public class TransformTests
{
    [Fact]
    public void RawDataPassesEachSensorsSamplesThroughFrameByFrame()
    {
        var sensor = Guid.NewGuid();
        var inputs = Inputs(2, 100);
        var frames = Run(inputs, manager =>
        {
            // As TransformConnector.SetUpRawData: one raw transform per sensor, outputs mapped to it.
            var raw = new TransformRawData();
            manager.AddTransform(raw);
            raw.ConfigureTransform(inputs);
            var config = new OutputConfig();
            inputs.ForEach(c => config.MapGuid(c.Id, sensor));
            return config;
        }, new[] { new[] { 1.0, 2 }, new[] { 3.0 } }, new[] { new[] { 4.0 }, new double[0] });

        var first = Assert.Single(frames[0].SensorData);
        Assert.Equal(sensor, first.Id);
        Assert.Equal(new[] { 1.0, 2 }, first.ChannelData[0].Data);
        Assert.Equal(new[] { 3.0 }, first.ChannelData[1].Data);
        // Flushed before each frame: the second frame carries only its own samples.
        Assert.Equal(new[] { 4.0 }, frames[1].SensorData[0].ChannelData[0].Data);
        Assert.Empty(frames[1].SensorData[0].ChannelData[1].Data);
    }

    [Fact]
    public void ScaleOffsetAndCalibrationChainAndOnlyTheLastStageIsSent()
    {
        var inputs = Inputs(1, 100);
        var line = new LinearFunction(new(0, 1), new(2, 5));
        var path = new List<Transform> { new TransformScale(2), new TransformOffset(0.5f), new TransformCalibratedData(line, Units.N) };

        var frame = Run(inputs, path, new[] { new[] { 1.0, -2 } })[0];

        // (1, -2) x 2 = (2, -4); + 0.5 = (2.5, -3.5); the line through (0,1) and (2,5) is y = 2x + 1: (6, -6).
        Assert.Equal(new[] { 6.0, -6 }, Assert.Single(frame.TransformData).Data);
        // The samples came in triggered, and each stage hands that flag on.
        Assert.Equal(new[] { true, true }, path[2].OutputChannels[0].TriggeredSampleFlags);
    }

    [Fact]
    public void PiecewiseCalibrationFollowsItsSegmentsAndExtendsTheEndOnes()
    {
        var points = new List<Tuple<double, double>> { new(3, 2), new(0, 0), new(1, 2) };
        var calibrated = new TransformCalibratedData(new PiecewiseLinearFunction(points), Units.N);

        var output = StaticTransform.RunStaticTransforms(new List<Transform> { calibrated }, 100, new List<double> { -1, 0.5, 1, 2, 5 });

        // Sorted: slope 2 from (0,0) to (1,2), then flat at 2; x = 1 belongs to the first segment.
        Assert.Equal(new[] { -2.0, 1, 2, 2, 2 }, Assert.Single(output));
        Assert.Equal(Units.N, calibrated.OutputChannels[0].Unit);
    }

    [Fact]
    public void RmsTakesEachFrameAndWindowedRmsCarriesItsWindowAcrossFrames()
    {
        // RMS of (3, -3, 3, -3) is 3; of (1, 7) it is sqrt((1 + 49) / 2) = 5.
        var rms = Run1(new TransformRMS(), 20, new[] { 3.0, -3, 3, -3 }, new[] { 1.0, 7 });
        // 20 Hz x 0.1 s = two samples: 1, then (1,7) 5; next frame (7,1) 5 and (1,7) 5.
        var windowed = Run1(new WindowedRMS(), 20, new[] { 1.0, 7 }, new[] { 1.0, 7 });

        Assert.Equal(new[] { new[] { 3.0 }, new[] { 5.0 } }, rms.Select(f => f.ToArray()));
        Near(new[] { 1.0, 5, 5, 5 }, windowed.SelectMany(f => f));
    }

    [Fact]
    public void PeakValueKeepsTheRunningMaximumAndItsTime()
    {
        var frames = Run(Inputs(1, 100), new List<Transform> { new TransformPeakValue() },
            new[] { new[] { 1.0, 5, 2 } }, new[] { new[] { 3.0, 4 } });

        // Peak 5 at sample 1 of 100 Hz = 0.01 s; the next frame stays below it.
        Assert.Equal(new[] { 5.0 }, frames[0].TransformData[0].Data);
        Assert.Equal(new[] { 0.01 }, frames[0].TransformData[1].Data);
        Assert.Equal(new[] { 5.0 }, frames[1].TransformData[0].Data);
    }

    [Fact]
    public void PeakToPeakAndHistogramCountPerFrame()
    {
        var ranges = new List<TransformHistogramRange> { new(0, 0, 10), new(0, 5, 15) };

        var span = Run1(new TransformPeakToPeak(), 100, new[] { 2.0, -3, 5 });
        // Open ranges (0,10) and (5,15): 7 is in both, 12 and 3 in one, 0 in none: 4; then 10 only in (5,15).
        var counts = Run1(new TransformHistogram(1, 1, 0, ranges), 100, new[] { 7.0, 12, 0, 3 }, new[] { 10.0 });

        Assert.Equal(new[] { 8.0 }, span[0]);
        Assert.Equal(new[] { new[] { 4.0 }, new[] { 1.0 } }, counts.Select(f => f.ToArray()));
    }

    [Theory]
    [InlineData(ThresholdDirection.Above, 0.0, 0.01, 0.03)]
    [InlineData(ThresholdDirection.Below, 0.0, 0.02, 0.04)]
    [InlineData(ThresholdDirection.Both, 0.0, 0.01, 0.02, 0.03, 0.04)]
    [InlineData(ThresholdDirection.Both, 0.02, 0.01, 0.04)]
    public void ThresholdMarksCrossingsInItsDirectionAfterTheDebounce(ThresholdDirection direction, double debounce, params double[] expected)
    {
        // At 100 Hz (0, 2, 0, 2, 0) crosses 1 upward at 0.01 s and 0.03 s, downward at 0.02 s and
        // 0.04 s; the first sample only sets the side. 0.02 s skips the two samples after an event.
        var frame = Run(Inputs(1, 100), new List<Transform> { new TransformThreshold(1, debounce, direction) },
            new[] { new[] { 0.0, 2, 0, 2, 0 } })[0];

        Near(expected, frame.EventMarkers.Select(e => e.EventTime));
    }

    [Fact]
    public void OnOffThresholdHoldsItsStateBetweenCrossingsAndFrames()
    {
        var output = Run1(new TransformOnOffThreshold(1), 100, new[] { 0.0, 2, 2, 0.5, 3 }, new[] { 2.0, 0 });

        Assert.Equal(new[] { 0.0, 1, 1, 0, 1 }, output[0]);
        Assert.Equal(new[] { 1.0, 0 }, output[1]);
    }

    [Fact]
    public void MultiChannelThresholdMarksWhenAllChannelsGoAboveAndWhenOneDrops()
    {
        // Channel 0 rises at 0.01 s and falls at 0.04 s, channel 1 rises at 0.02 s.
        var frame = Run(Inputs(2, 100), new List<Transform> { new TransformMultiChannelThreshold(1, 0, ThresholdDirection.Above) },
            new[] { new[] { 0.0, 2, 2, 2, 0 }, new[] { 0.0, 0, 2, 2, 2 } })[0];

        Near(new[] { 0.02, 0.04 }, frame.EventMarkers.Select(e => e.EventTime));
    }

    [Fact]
    public void ComparisonGivesEachChannelsShareOfTheSummedMagnitudes()
    {
        var frame = Run(Inputs(2, 100), new List<Transform> { new ComparisonTransform() },
            new[] { new[] { 3.0, 1 }, new[] { -1.0, 1 } })[0];

        // |3| / (3 + 1) = 75 %, |-1| / 4 = 25 %; then 1 and 1 share 50 % each.
        Assert.Equal(new[] { 75.0, 50 }, frame.TransformData[0].Data);
        Assert.Equal(new[] { 25.0, 50 }, frame.TransformData[1].Data);
    }

    [Theory]
    [InlineData("windowed")]
    [InlineData("biquad")]
    public void LowPassFiltersPassDcAndDampAToneFarAboveTheCutOff(string kind)
    {
        Transform Make() => kind == "windowed" ? new ButterworthFilter(2, 10, PassType.LowPass) : new TransformButterworthLowPassFilter(1, 1, 10);

        // 1000 Hz, 10 frames of 100 samples. A second-order 10 Hz low-pass settles within about
        // 1 / (0.707 x 2pi x 10) = 23 ms, so by the last frame DC passes with gain 1, while a tone
        // at 400 Hz = 40 x the cut-off is damped below 1 / 40^2.
        var dc = Run1(Make(), 1000, Frames(10, 100, n => 1)).Last();
        var tone = Run1(Make(), 1000, Frames(10, 100, n => Math.Sin(2 * Math.PI * 400 * n / 1000))).Last();

        Assert.All(dc, v => Assert.Equal(1, v, 1e-9));
        Assert.All(tone, v => Assert.InRange(Math.Abs(v), 0, 1.0 / 1600));
    }

    [Fact]
    public void ImpactFilterGivesTheRectifiedMeanOfTheMotionAboveItsHighPass()
    {
        // High-pass 10 Hz drops the offset 5; |sin| of the 97 Hz tone averages 2/pi; the 2 Hz
        // low-pass keeps that mean once settled (2 s of 1000 Hz samples).
        var output = Run1(new TransformImpactFilter(1, 1, 2, 10), 1000, Frames(20, 100, n => 5 + Math.Sin(2 * Math.PI * 97 * n / 1000))).Last();

        Assert.All(output, v => Assert.Equal(2 / Math.PI, v, 0.005));
    }

    [Theory]
    [InlineData(1000, new double[] { 2, 0.5, 0, 0.5, 2 })]
    [InlineData(2000, new double[] { 2, 1.125, 0.5, 0.125, 0 })]
    public void CurveFitRunsOfflineOnTheStageBeforeIt(double rate, double[] samples)
    {
        // x is the sample's time in ms: 0..4 at 1000 Hz, 0..2 in steps of 0.5 at 2000 Hz.
        // 2 - 2x + 0.5x^2 at those x, less 1, is fitted by 1 - 2x + 0.5x^2; only the last stage's
        // output comes back.
        var output = StaticTransform.RunStaticTransforms(new List<Transform> { new TransformOffset(-1f), new TransformCurveFit(1, 1, 2) },
            rate, samples.ToList());

        Near(new[] { 1.0, -2, 0.5 }, Assert.Single(output));
    }

    [Fact]
    public void OrientationTurnsQuaternionsIntoTheAnglesOfEachAxis()
    {
        double c(double deg) => Math.Cos(deg * Math.PI / 360);
        double s(double deg) => Math.Sin(deg * Math.PI / 360);

        // (W, X, Y, Z) per sample: 60 deg about X, 30 deg about Y, 90 deg about Z.
        var frame = Run(Inputs(4, 100, ChannelTypes.ORIENTATION), new List<Transform> { new TransformOrientation() },
            new[] { new[] { c(60), c(30), c(90) }, new[] { s(60), 0, 0 }, new[] { 0, s(30), 0 }, new[] { 0, 0, s(90) } })[0];

        Near(new[] { 60.0, 0, 0 }, frame.TransformData[0].Data);
        Near(new[] { 0.0, 30, 0 }, frame.TransformData[1].Data);
        Near(new[] { 0.0, 0, 90 }, frame.TransformData[2].Data);
    }

    [Fact]
    public void WaveGeneratorsCountTheInputSamplesAndKeepTheirPhaseAcrossFrames()
    {
        // 10 Hz at 40 Hz is a quarter period per sample: amplitude 2 gives 0, 2, 0, -2.
        var sine = Run1(new TransformSineWave(10, 2), 40, new[] { 5.0, 5 }, new[] { 5.0, 5 });
        // 10 Hz at 50 Hz is 72 deg per sample: 0, 72, 144 deg give 1; 216, 288 deg give -1.
        var square = Run1(new TransformSquareWave(10), 50, new[] { 5.0, 5, 5 }, new[] { 5.0, 5 });

        Near(new[] { 0.0, 2, 0, -2 }, sine.SelectMany(f => f));
        Assert.Equal(new[] { 1.0, 1, 1, -1, -1 }, square.SelectMany(f => f));
    }

    /// <summary>
    /// A second configure adds nothing; after a reset, as a disarm does, the same transforms
    /// configure again, with the same output ids.
    /// </summary>
    [Fact]
    public void TransformsConfigureAgainAfterAReset()
    {
        var inputs = Inputs(1, 1000);
        var ids = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() };
        var peak = new TransformPeakValue();
        var filter = new ButterworthFilter(2, 10, PassType.LowPass);
        foreach (var reset in new[] { false, false, true })
        {
            if (reset)
            {
                peak.Reset();
                filter.Reset();
            }
            peak.ConfigureTransform(inputs, ids);
            filter.ConfigureTransform(inputs, new List<Guid>());
        }

        Assert.Equal(ids, peak.OutputChannels.Select(c => c.Id));
        Assert.Single(filter.OutputChannels);
    }

    [Fact]
    public void TheManagerRunsOnlyAVerifiedTopology()
    {
        var manager = new TransformManager();
        Assert.Throws<TransformChainException>(() => manager.UpdateTransforms());

        // The low-pass takes one input; given two, its rate check refuses the chain.
        new TransformConnector(manager).SetupTransforms(new TransformSet(Inputs(2, 1000), new TransformButterworthLowPassFilter(1, 1, 10)));
        Assert.Throws<TransformChainException>(() => manager.GenerateTopology());

        // A transform removed after the topology was made leaves no link behind in the others.
        var chained = new TransformManager();
        var path = new List<Transform> { new TransformScale(2), new TransformOffset(1) };
        new TransformConnector(chained).SetupTransforms(new TransformSet(Inputs(1, 1000), path));
        chained.GenerateTopology();
        chained.RemoveTransform(path[0]);
        Assert.Equal(path[1], Assert.Single(Assert.Single(chained.GetDistinctDags()).transforms));
    }

    [Fact]
    public async Task StaticTransformRunsItsConfiguredChainOnEachCall()
    {
        var input = Inputs(1, 100)[0];
        var set = new TransformSet(input, new List<Transform> { new TransformScale(2), new TransformPeakToPeak() });
        var statics = new StaticTransform();
        statics.ConfigureStaticTransforms(set);

        var frames = new[]
        {
            new Dictionary<Guid, (ushort, List<double>)> { [input.Id] = (0, new() { 1, 2 }) },
            new Dictionary<Guid, (ushort, List<double>)> { [input.Id] = (0, new() { 4, 3 }) },
        };

        // (1, 4, -1) x 2 spans 8 - -2 = 10. The frames joined, (2, 4, 8, 6), span 6; one by one
        // (2, 4) and (8, 6) span 2 each.
        var whole = await statics.ProcessStaticTransforms(new Dictionary<Guid, List<double>> { [input.Id] = new() { 1, 4, -1 } });
        var joined = await statics.ProcessStaticTransforms(frames);
        var perFrame = statics.ProcessStaticTransformsEnumerable(new[] { frames }).Select(f => Assert.Single(f).Data[0]);

        Assert.Equal(new[] { set.GetFinalOutputChannels()[0].Id }, statics.StaticTransformMap[input.Id]);
        Assert.Equal(new[] { 10.0 }, Assert.Single(whole).Data);
        Assert.Equal(new[] { 6.0 }, Assert.Single(joined).Data);
        Assert.Equal(new[] { 2.0, 2 }, perFrame);

        // One channel feeding two sets, 6 frames in 2 chunks of 3: 3x - 2, and the moving RMS
        // over 20 Hz x 0.1 s = two samples.
        var shared = Inputs(1, 20)[0];
        var line = new TransformSet(shared, new List<Transform> { new TransformScale(3), new TransformOffset(-2f) });
        var moving = new TransformSet(shared, new List<Transform> { new WindowedRMS() });
        statics.ConfigureStaticTransforms(new List<TransformSet> { line, moving });
        var chunks = Frames(6, 1, n => n + 1).Chunk(3)
            .Select(c => c.Select(f => new Dictionary<Guid, (ushort, List<double>)> { [shared.Id] = (0, f.ToList()) }).ToArray());
        var outputs = statics.ProcessStaticTransformsEnumerableChunks(chunks).SelectMany(c => c).SelectMany(q => q).ToList();

        IEnumerable<double> Of(TransformSet s) => outputs.Where(d => d.Id == s.GetFinalOutputChannels()[0].Id).SelectMany(d => d.Data);
        Assert.Equal(new[] { 1.0, 4, 7, 10, 13, 16 }, Of(line));
        Near(new[] { 1, Math.Sqrt(2.5), Math.Sqrt(6.5), Math.Sqrt(12.5), Math.Sqrt(20.5), Math.Sqrt(30.5) }, Of(moving));
    }

    [Fact]
    public void CycleMetricsAndPointsComeAsPercentOfTheLargest()
    {
        var sine = Enumerable.Range(0, 100).Select(n => Math.Sin(2 * Math.PI * 5 * n / 100)).ToList();

        // RMS per cycle 3 and 1: 100 % and 33.3 %. Five whole periods in 100 samples at 100 Hz: 5 Hz.
        var (rms, rmsUnit) = StaticTransform.RunCycleMetricTransform(new() { new() { 3, -3 }, new() { 1, -1 } }, CyclicDomain.CalculationType.RootMeanSquare, Units.MicroVolt);
        var (frequency, frequencyUnit) = StaticTransform.RunCycleMetricTransform(new() { sine }, CyclicDomain.CalculationType.MeanFrequency, Units.MicroVolt, 100);
        // Three sign changes in four samples at 100 Hz: 75 per second.
        var (crossings, _) = StaticTransform.RunCycleMetricTransform(new() { new() { 1, -1, 1, -1 } }, CyclicDomain.CalculationType.ZeroCrossingRate, Units.MicroVolt, 100);
        // (1, 3) resampled to three points is (1, 2, 3), as the other cycle: point RMS 1, 2, 3 of 3.
        var (points, pointUnit) = StaticTransform.RunCyclePointTransform(new() { new() { 1, 3 }, new() { 1, 2, 3 } }, CyclicDomain.CalculationType.RootMeanSquare, Units.MicroVolt);

        Near(new[] { 100, 100 / 3.0 }, rms);
        Near(new[] { 5.0 }, frequency);
        Near(new[] { 75.0 }, crossings);
        Near(new[] { 100 / 3.0, 200 / 3.0, 100 }, points);
        Assert.Equal((Units.Percentage, Units.Hz, Units.Percentage), (rmsUnit, frequencyUnit, pointUnit));
    }

    [Fact]
    public void CoActivationMeasuresTheCommonActivityOfTwoCycles()
    {
        // min(|a|, |b|) of (3, -1) and (1, 4) is (1, 1): RMS 1; sum of minima over sum of maxima 2/7.
        var (rms, rmsUnit) = StaticTransform.RunCoActivationTransform(new List<double> { 3, -1 }, new List<double> { 1, 4 }, CyclicDomain.CalculationType.RootMeanSquare);
        var (ratio, _) = StaticTransform.RunCoActivationTransform(new List<double> { 3, -1 }, new List<double> { 1, 4 }, CyclicDomain.CalculationType.CoActivationRatio);
        // On/off at 1: (0,1,1,0) and (0,0,1,1) are both on at one of the three samples either is on.
        var (fromThresholds, _) = StaticTransform.RunCoActivationRatio(new List<double> { 0, 2, 2, 0 }, new List<double> { 0, 0, 2, 2 }, 1, 1);
        var (fromOnOff, _) = StaticTransform.RunCoActivationRatio(new List<double> { 0, 1, 1, 0 }, new List<double> { 0, 0, 1, 1 });

        Assert.Equal((1.0, Units.MicroVolt), (rms, rmsUnit));
        Assert.Equal(2 / 7.0, ratio, 9);
        Assert.Equal(1 / 3.0, fromThresholds, 9);
        Assert.Equal(1 / 3.0, fromOnOff, 9);
        Assert.Throws<Exception>(() => StaticTransform.RunCoActivationRatio(new List<double> { 0, 2 }, new List<double> { 0, 1 }));
    }

    [Fact]
    public void CyclesAreStandardizedToALengthAndGraphedAgainstTheirRate()
    {
        var standard = StaticTransform.RunCyclicStandardizationTransform(new() { new() { 0, 4 }, new() { 1, 3, 5 } }, 5, ResampleType.Linear);
        var graph = StaticTransform.CreateCyclicGraphTransform(new() { new() { 0, 1, 4 } });

        Assert.Equal(new[] { new[] { 0.0, 1, 2, 3, 4 }, new[] { 1.0, 2, 3, 4, 5 } }, standard.Select(c => c.ToArray()));
        // Values, then central differences: (1-0)/1, (4-0)/2, (4-1)/1.
        Assert.Equal(new[] { new[] { 0.0, 1, 4 }, new[] { 1.0, 2, 3 } }, graph.Select(c => c.ToArray()));
    }

    [Fact]
    public void StaticYTConverterTimesFixedAndVariableChannelsBetweenTheTriggers()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var trial = new TrialInfo(new Dictionary<Guid, ChannelYTConverterBase>
        {
            [a] = new FixedSamplingChannelYTConverter(0.0045, 0, 0),
            [b] = new VariableSamplingChannelYTConverter(),
        }, 2, 1);
        trial.SetStartTriggerOffset(1000);
        trial.SetStopTriggerOffset(5000);
        var data = new[]
        {
            new Dictionary<Guid, (ushort, List<double>)> { [a] = (0, new() { 1, 2, 3 }), [b] = (0, new() { 7, 8 }) },
            new Dictionary<Guid, (ushort, List<double>)> { [a] = (0, new() { 4, 5, 6 }), [b] = (500, new() { 9 }) },
        };

        var yt = new StaticDataYTConverter(trial).GetYTData(data, 0);

        // Frame f starts at f x 13.5 ms less the 1 ms start trigger: a every 4.5 ms; b spread
        // from its offset to the frame end (13.5 / 2 ms; 13 ms from 0.5 ms). The stop trigger 5 ms
        // into the last frame (17.5 ms) turns a's 21.5 ms time into -1.
        Assert.Equal(new List<(double, double)> { (-0.001, 1), (0.0035, 2), (0.008, 3) }, yt[0][a]);
        Assert.Equal(new List<(double, double)> { (0.0125, 4), (0.017, 5), (-1, 6) }, yt[1][a]);
        Assert.Equal(new List<(double, double)> { (-0.001, 7), (0.00575, 8) }, yt[0][b]);
        Assert.Equal(new List<(double, double)> { (0.013, 9) }, yt[1][b]);
    }

    /// <summary>
    /// Runs frames through a TransformManager the way the pipeline's consumer does: wire sets up
    /// the transforms and returns the output config, GenerateTopology checks them, and per frame
    /// the manager flushes, input c takes frames[f][c], UpdateTransforms runs and
    /// GetTransformFrames packs the frame.
    /// </summary>
    private static FrameData[] Run(List<Channel> inputs, Func<TransformManager, OutputConfig> wire, params double[][][] frames)
    {
        var manager = new TransformManager();
        manager.SetOutputConfig(wire(manager));
        manager.GenerateTopology();
        return frames.Select((frame, f) =>
        {
            manager.FlushTransforms();
            for (int c = 0; c < inputs.Count; c++)
            {
                foreach (var sample in frame[c])
                {
                    inputs[c].AddSample(sample);
                }
            }
            manager.UpdateTransforms();
            return manager.GetTransformFrames((uint)f, new Dictionary<Guid, ushort>(), new Guid[0], null, new Guid[0], null).Item1;
        }).ToArray();
    }

    /// <summary>
    /// Chains path on the inputs with TransformConnector, as the pipeline's configuration does.
    /// </summary>
    private static FrameData[] Run(List<Channel> inputs, List<Transform> path, params double[][][] frames) =>
        Run(inputs, manager => new TransformConnector(manager).SetupTransforms(new TransformSet(inputs, path)), frames);

    /// <summary>
    /// One input at rate into one transform; gives each frame's samples on its first output.
    /// </summary>
    private static List<double>[] Run1(Transform transform, double rate, params double[][] frames) =>
        Run(Inputs(1, rate), new List<Transform> { transform }, frames.Select(f => new[] { f }).ToArray())
            .Select(f => f.TransformData[0].Data).ToArray();

    private static List<Channel> Inputs(int count, double rate, ChannelTypes type = ChannelTypes.EMG) =>
        Enumerable.Range(0, count)
            .Select(_ => (Channel)new ChannelTransform(0.0135, 0, Units.VOLTS, ChannelTiming.Fixed, rate) { Type = type })
            .ToList();

    /// <summary>
    /// count frames of size samples of x(n), n counting on across frames.
    /// </summary>
    private static double[][] Frames(int count, int size, Func<int, double> x) =>
        Enumerable.Range(0, count).Select(f => Enumerable.Range(f * size, size).Select(x).ToArray()).ToArray();

    private static void Near(IEnumerable<double> expected, IEnumerable<double> actual) =>
        Assert.Equal(expected.Select(v => Math.Round(v, 9)), actual.Select(v => Math.Round(v, 9)));
}
