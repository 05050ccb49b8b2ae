using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Configurations;
using SolmeLix.Utils;
using Signals;
using Signals.Features;
using Signals.Utilities;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// A static transform will to allow transforms to be done on already recorded data.
    /// </summary>
    public class StaticTransform
    {
        // <summary>
        // Maps a sensor guid to a list of transform guids that will be needed to process
        // the transforms for said sensor... used to map incoming data to the streams that are needed
        // transform guid, list of channel guids
        // </summary>
        public Dictionary<Guid, List<Guid>> StaticTransformMap;
        /// <summary>
        /// Holds the parent guids of every output channel configured here, so GetTopParent can walk
        /// each final output back to its source channels.
        /// </summary>
        private OutputConfig staticTransformConfig;
        private TransformManager transformManager;



        /// <summary>
        /// Manages the static transforms...
        /// </summary>
        public StaticTransform()
        {

            transformManager = new TransformManager();
            StaticTransformMap = new Dictionary<Guid, List<Guid>>();
            staticTransformConfig = new OutputConfig();
        }



        /// <summary>
        /// Configure a given static transform given a number of static transforms...
        /// </summary>
        /// <param name="transformSet"></param>
        public void ConfigureStaticTransforms(TransformSet transformSet)
        {
            ConfigureStaticTransforms( new List<TransformSet>(){transformSet} );
        }


        /// <summary>
        /// Configure a given set of static transforms to a list of channels... 
        /// </summary>
        /// <param name="transformList"></param>
        public void ConfigureStaticTransforms(List<TransformSet> transformList)
        {

            // Reconfiguring replaces everything: the manager's transforms, the sensor map and the
            // parent config are all reset, so earlier sets do not carry over.
            transformManager.TransformList.Clear();
            StaticTransformMap = new Dictionary<Guid, List<Guid>>();
            staticTransformConfig = new OutputConfig();

            // Iterate through the transformSets....
            foreach (TransformSet tsi in transformList)
            {
                // Configure the transform...
                List<Channel> outputChannels = tsi.mChannelGroup;

                // Reconfigure the output channels ....
                foreach (var transform in tsi.mTransformPath)
                {
                    // setup the transForm config as static...
                    transform.SetStatic(true);

                    // Set the input Channels to contain the parent channel type on initialization
                    foreach( Channel c in outputChannels)
                    {
                        // Every channel fed into a transform is marked bound before that transform
                        // is configured against it.
                        c.IsBound = true;
                    }

                    // Add the transform to the transform manager...
                    // Set Input Output Channels and variables
                    transformManager.AddTransform(transform);
                    // Each transform is configured on the previous transform's outputs, so the
                    // order of mTransformPath is the chain order; the first transform reads the
                    // set's channel group.
                    transform.ConfigureTransform(outputChannels);
                    ApiTrace.Message($"Configured {transform} with ID {transform.NodeId}");

                    // set the list of channels that will be the new output for the next transform in the chain
                    // After this is done... the list will contain the final channel list ....
                    outputChannels = transform.OutputChannels;
                    foreach (var outChannel in transform.OutputChannels)
                    {
                        // Recording parents for every output channel lets the final outputs be
                        // traced back to the source channels across several generations.
                        staticTransformConfig.MapGuid(outChannel.Id, transform.GetParentGuids(outChannel));
                    }
                }

                // Now that we have groups of all the different transform sets... we are going to map...
                // which guids we need to
                foreach (var o in tsi.GetFinalOutputChannels())
                {
                    // IF I have a bunch of streams with different generational channels...
                    foreach (var sensorChannel in staticTransformConfig.GetTopParent(o.Id))
                    {
                        // One source channel can feed several final outputs, even across different
                        // transform sets, so its list is appended to rather than replaced.
                        if (!StaticTransformMap.ContainsKey(sensorChannel))
                        {
                            StaticTransformMap.Add(sensorChannel, new List<Guid>() { o.Id });
                        }
                        else
                        {
                            StaticTransformMap[sensorChannel].Add(o.Id);
                        }
                    }
                }
            }

            // The topology is built only once, after every set is added, so all transforms are
            // known when the order is worked out.
            transformManager.GenerateTopology();
        }


        /// <summary>
        /// Processes a list of raw data with the associated sensor GUID mapping as a Dictionary
        /// </summary>
        /// <param name="data">
        /// Raw data (with sampleFrame and associated radioChannel) that you are trying to look at.
        /// </param>
        /// <returns>
        /// The TransformData list with Id and Data given a transform raw data....
        /// </returns>
        public async Task<TransformData[]> ProcessStaticTransforms(Dictionary<Guid, (ushort, List<double>)>[] data)
        {
            // We throw out the previous iterations of transforms and crank out the pipeline here...
            transformManager.FlushTransforms();

            // First clear, then go ahead and update the channels with the correct data...
            foreach (Channel transformChannel in transformManager.Transforms.SelectMany(m=>m.InputChannels))
            {
                // Every input channel is cleared, even one with no matching key in the data, so
                // samples from an earlier call are never reused.
                transformChannel.ClearSamples();

                // If the input chans are changed... then handle.... output channels don't really have an input.
                if (data.SelectMany(c => c.Keys).Contains(transformChannel.Id))
                {
                    // Each frame must hold this channel's key once any frame has it; a frame
                    // missing the key throws here. Samples are joined in frame order, for example
                    // 3 frames of 10 samples give 30 samples.
                    var channelRawData = data.Select(d => 
                            d[transformChannel.Id]
                                .Item2);

                    // I am going to add all samples... since it's all there anyways...
                    transformChannel.AddSamples(channelRawData.SelectMany(x=>x).ToList());
                }
            }

            // The update runs on a worker thread so the caller is not blocked; the transforms are
            // not copied, so they must not be changed until this finishes.
            await Task.Run(() =>
            {
                transformManager.UpdateTransforms();
            });

            return transformManager.GetTransformData();
        }


        /// <summary>
        /// Enumerable handler so that the output streams are IEnumerated...
        /// This version <IEnumerator<IEnumerable<transformData>> Process... are so that if you only need to query the first few... it's faster.
        /// </summary>
        /// <param name="frames">
        /// Raw data (with sampleFrame and associated radioChannel) that you are trying to look at.
        /// </param>
        /// <returns>
        /// The TransformData list with Id and Data given a transform raw data....
        /// </returns>
        public IEnumerable<IEnumerable<TransformData>> ProcessStaticTransformsEnumerable(IEnumerable<Dictionary<Guid, (ushort, List<double>)>[]> frames)
        {
            // Gross, but returns the step through of the internal streams, lower priority to fix....
            return this.ProcessStaticTransformsEnumerableChunks( frames )
                .SelectMany(a => a);
        }

        /// <summary>
        /// Enumerable handler so that the output streams are IEnumerated...
        /// This version <IEnumerator<IEnumerable<transformData>> Process... are so that if you only need to query the first few... it's faster.
        /// the chunks are the size of the IList buffer that comes in the file/bluetooth steamer...
        /// </summary>
        /// <param name="frames">
        /// Raw data (with sampleFrame and associated radioChannel) that you are trying to look at.
        /// </param>
        /// <returns>
        /// The TransformData list with Id and Data given a transform raw data....
        /// I.e. for a file, this would be the number of responses that you get from the File Stream Enumerator...
        /// </returns>
        public IEnumerable<List<ConcurrentQueue<TransformData>>> ProcessStaticTransformsEnumerableChunks(IEnumerable<Dictionary<Guid, (ushort, List<double>)>[]> frames)
        {
            // grab the distinct DAGS that need to be executed for this round...
            var allDags = transformManager.GetDistinctDags();
            // Samples left by an earlier ProcessStaticTransforms call must not join the first frame.
            transformManager.FlushTransforms();
            
            // I should have a list of tasks to clear in parallel...
            // and then once one dag is done... send it back ....
            var processInBulk = new List<Task>();

            // A new list is made for each chunk, so a list already yielded is never written to by
            // later chunks.
            List<ConcurrentQueue<TransformData>> data = new List<ConcurrentQueue<TransformData>>();

            foreach(var framechunk in frames)
            {
                // The previous chunk is yielded only here, at the start of the next iteration,
                // after its tasks finish, so one chunk's output is always fully done before it is
                // handed out.
                if (processInBulk.Any())
                {
                    Task.WaitAll(processInBulk.ToArray()); 
                    yield return data;
                }

                // There is one queue per frame in the chunk, indexed the same as framechunk, and
                // each DAG enqueues its outputs for frame i into data[i].
                data = new List<ConcurrentQueue<TransformData>>(framechunk.Length);

                for (int l = 0; l < framechunk.Length; l++)
                {
                    data.Add(new ConcurrentQueue<TransformData>());
                }
                // Clearing only drops the references; those tasks were already awaited above.
                processInBulk.Clear();

                foreach (var distinctDag in allDags)
                {
                    var (dag, input, output) = distinctDag;

                    // I should know the input and output channel guids of the dag at this point....
                    // and how many samples in .... 
                    // so I can enqueue them to the appropriate data location to transfer back out to the 
                    // engine...
                    processInBulk.Add(Task.Run(() =>
                    {
                        // Each distinct DAG runs in parallel on the same chunk. The lambda
                        // captures the loop's own data, dag, input and output, so each task writes
                        // to this chunk's list.
                        ProcessChunk(framechunk, data, dag, input, output);
                    }));
                }
            }
            
            // if there are tasks left from the chunk... do it...
            if (processInBulk.Any())
            {
                // The last chunk is handed out here, because the loop only yields a chunk when the
                // next one arrives.
                Task.WaitAll(processInBulk.ToArray());
                yield return data;
            }

            // Clear out the last of the data....
            foreach (var (dag, _, _) in allDags)
            {
                foreach (var transform in dag)
                {
                    // This runs only once the caller enumerates past the last chunk; stopping
                    // early leaves buffered data in the transforms.
                    transform.ClearBufferedData();
                }
            }
        }

        /// <summary>
        /// Runs one DAG over the frames in order. State carries across frames inside the
        /// transforms, but the channels are flushed after each frame.
        /// </summary>
        private void ProcessChunk(Dictionary<Guid, (ushort, List<double>)>[] framechunk, List<ConcurrentQueue<TransformData>> data, List<Transform> dag, List<Channel> inputChannels, List<Channel> outBoundChannels)
        {
            // loop through the inputs in a Dictionary....
            // each input is a Dictionary mapped by the sensor Guid... to the frameCounter,
            // which has a list of raw data....
            int dataCounter = 0;
            foreach( Dictionary<Guid, (ushort,List<double>)> input in framechunk)
            {
                // add samples to the input channels
                foreach(var inChan in inputChannels)
                {
                    // Every frame must hold each input channel id of this DAG, or the lookup
                    // throws.
                    inChan.AddSamples(input[inChan.Id].Item2);
                }

                // run the static transform ....
                foreach (var t in dag)
                {
                    t.ProcessData();
                }

                // Get the transform data of the outbound channels... 
                // this will tell us how many samples we need...
                foreach (var outChannel in outBoundChannels)
                {
                    // The samples are copied now, because FlushChans below empties the channel.
                    var staticXData = new TransformData(outChannel.Id, outChannel.Samples);
                    // Outputs for frame dataCounter always go to queue dataCounter. The order of
                    // items across DAGs inside one queue depends on task timing.
                    data[dataCounter].Enqueue(staticXData);
                }

                // Flush the data in the channels of the transforms...
                foreach (var t in dag)
                {
                    t.FlushChans();
                }

                dataCounter++;
            }
        }


        /// <summary>
        /// Processes a given set of raw data with the associated sensor GUID mapping as a Dictionary 
        /// Not an enumerable method... of the incoming data where all the output channels are
        /// computed serially and then return...
        /// </summary>
        /// <param name="data">
        /// Raw data (with sampleFrame and associated radioChannel) that you are trying to look at.
        /// </param>
        /// <returns>
        /// The TransformData list with Id and Data given a transform raw data....
        /// </returns>
        public async Task<TransformData[]> ProcessStaticTransforms(Dictionary<Guid, List<double>> data)
        {

            // We throw out the previous iterations of transforms and crank out the pipeline here...
            transformManager.FlushTransforms();

            // First clear, then go ahead and update the channels with the correct data...
            foreach (var transformChannel in transformManager.Transforms.SelectMany(m=>m.InputChannels))
            {
                // As in the frame overload, only channels with a key in data take samples; the
                // later stages of a chain are fed by the stages before them.
                transformChannel.ClearSamples();
                if (data.ContainsKey(transformChannel.Id))
                    transformChannel.AddSamples(data[transformChannel.Id]);
            }

            await Task.Run(() =>
            {
                transformManager.UpdateTransforms();
            });

            return transformManager.GetTransformData();
        }


        /// <summary>
        /// This is a convenience method to allow the user to run a single transform in the Static Transform API setup...
        /// </summary>
        /// <param name="transformList">The transforms to run on the data.</param>
        /// <param name="sampleRate">The sample rate of the input data.</param>
        /// <param name="data">The input data.</param>
        /// <returns>The output data of each transform channel derived from the input data.</returns>
        public static List<List<double>> RunStaticTransforms(List<Transform> transformList, double sampleRate, List<double> data)
        {

            // It used to use the channel transform... however, that should not be used in this context
            // only transforms are used, and the ChannelTransforms are internal only... parameters should all be 0.
            var newChannel = new ChannelTransform(-1, -1, Units.UNKNOWN, ChannelTiming.Variable, sampleRate);
            // This ad hoc channel is the single root of the chain, and outputs are later filtered
            // by tracing back to its id.
            newChannel.AddSamples(data);

            TransformManager transformManager = new TransformManager();
            var parentChanList = new List<Channel> { newChannel };
            var staticTransformConfig = new OutputConfig();

            // Iterate through the transformSets....
            foreach (var transform in transformList)
            {
                // setup the transForm config as static...
                transform.SetStatic(true);

                // Set the input Channels to contain the parent channel type on initialization
                foreach (var c in parentChanList)
                {
                    c.IsBound = true;
                }

                // Add the transform to the transform manager...
                // Set Input Output Channels and variables
                transformManager.AddTransform(transform);
                transform.ConfigureTransform(parentChanList);
                // The outputs of one transform become the inputs of the next, so the order of
                // transformList is the chain order.
                parentChanList = transform.OutputChannels;
                foreach (var outputChannel in transform.OutputChannels)
                {
                    staticTransformConfig.MapGuid(outputChannel.Id, transform.GetParentGuids(outputChannel));
                }
            }

            // Generate the topology, the dag is needed even if there's only one transform...
            transformManager.GenerateTopology();
            // This runs synchronously; the manager is local, so each call builds a fresh pipeline.
            transformManager.UpdateTransforms();

            var transformDataList = new List<List<double>>();
            foreach (var transformData in transformManager.GetTransformData())
            {
                // Only outputs that trace back to the input channel are returned, in the order
                // GetTransformData gives them.
                if (staticTransformConfig.GetTopParent(transformData.Id)
                    .Contains(newChannel.Id))
                {
                    transformDataList.Add(transformData.Data);
                }
            }

            return transformDataList;
        }


        /// <summary>
        /// Runs a metric on a given list of cyles... and then returns the data and the Metric Type (this just returns a double and a metricType
        /// for now... not sure if we need to add anything for the anything other than units...
        /// as of 7/12/2022 just units...
        /// </summary>
        /// <param name="cycles">
        /// The cycle raw data...  uses the CyclicDomain analysis methods under the hood...
        /// "Crop Cycles" is the way to do this....
        /// </param>
        /// <param name="type">
        /// The metric type that you want to calculate for this cyclic analysis...
        /// </param>
        /// <param name="Units">
        /// The input units, which is used to decide the output units...
        /// </param>
        /// <param name="sampleRate">
        /// Only needed for specific methods of analysis...
        /// i.e., Spectral Frequency Methods or Hurst exponent...
        /// </param>
        /// <returns></returns>
        public static (List<double>, Units) RunCycleMetricTransform(List<List<double>> cycles, CyclicDomain.CalculationType type, Units Units, double sampleRate = 0)
        {
            var transformData = CyclicDomain.CycleMetricAnalysis(cycles, type, sampleRate);
            Units transformUnits = GetCalculationOutputUnit(Units, type);

            return (transformData, transformUnits);
        }

        /// <summary>
        /// Runs a point analysis on a given list of cyles... and then returns the data and the Metric Type (this just returns a double and a metricType
        /// for now... not sure if we need to add anything for the anything other than units...
        /// as of 7/12/2022 just units... 
        /// </summary>
        /// <param name="cycles">
        /// The cycle raw data...  uses the CyclicDomain analysis methods under the hood...
        /// "Crop Cycles" is the way to do this....
        /// </param>
        /// <param name="type">
        /// The metric type that you want to calculate for this cyclic analysis...
        /// </param>
        /// <param name="Units">
        /// The input units, which is used to decide the output units...
        /// </param>
        /// <returns></returns>
        public static (List<double>, Units) RunCyclePointTransform(List<List<double>> cycles, CyclicDomain.CalculationType type, Units Units)
        {
            var transformData = CyclicDomain.CyclePointAnalysis(cycles, type);
            Units transformUnits = GetCalculationOutputUnit(Units, type);

            return (transformData, transformUnits);
        }


        /// <summary>
        /// Runs a co-activation form on the 2 lists of cyles...
        /// This way, we can purposefully end up with a list of values for metric that we can use to plot for the co-activation scoring...
        /// 
        /// There are 2 methods for this right now... 1. if people have knowledge of how to do thresholding for this they can (see co-contraction method to get a ratio... vs.
        /// this spits out the running MAX... which we can divide in post processing)...
        /// </summary>
        /// <param name="cycles1"></param>
        /// <param name="cycles2"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static (List<double>, Units) RunCoActivationTransform(List<List<double>> cycles1, List<List<double>> cycles2, CyclicDomain.CalculationType type)
        {
            var transformData = CyclicDomain.CyclicCoActivation(cycles1, cycles2, type);
            // Only RootMeanSquare keeps microvolts; every other co-activation type is treated as
            // unitless.
            Units transformUnits = type == CyclicDomain.CalculationType.RootMeanSquare ? Units.MicroVolt : Units.UNKNOWN;

            return (transformData, transformUnits);
        }
        public static (double, Units) RunCoActivationTransform(List<double> cycles1, List<double> cycles2, CyclicDomain.CalculationType type)
        {
            var transformData = CyclicDomain.CyclicCoActivation(
                new List<List<double>>(){cycles1}, 
                new List<List<double>>(){cycles2}, 
                type);
            Units transformUnits = type == CyclicDomain.CalculationType.RootMeanSquare ? Units.MicroVolt : Units.UNKNOWN;

            // With one cycle per side, the result is expected to hold exactly one value.
            return (transformData[0], transformUnits);
        }


        /// <summary>
        /// Calculates a co-contraction Ratio between 2 cycles of data. 
        /// Used for muscle pairings, one being the agonist the other the antagonist.
        /// BASED OFF THE TOPHAM METHOD... TWO ON/OFF THRESHOLDS MUST BE SUBMITTED.
        /// Co-Contraction calculation is the ration of the area of the overlap over the area where at maximum ONE of the thresholds
        /// is met.
        /// </summary>
        /// <param name="cycles1"></param>
        /// <param name="cycles2"></param>
        /// <param name="threshold1"></param>
        /// <param name="threshold2"></param>
        /// <returns></returns>
        public static (List<double>, Units) RunCoActivationRatio (List<List<double>> cycles1, List<List<double>> cycles2, double threshold1, double threshold2 )
        {
            if (cycles1.Count != cycles2.Count)
            {
                throw new Exception("Unable to Run Co-Activation analysis on unequal cycles.");
            }

            var coActivationRatioList = new List<double>();
            for (int index = 0; index < cycles1.Count; index++)
            {
                // Each pair is resampled to a common length so the sample-by-sample comparison
                // below lines up.
                var concatenatedCycles = CyclicDomain
                    .CycleStandardization(
                        new List<List<double>>() { cycles1[index], cycles2[index] }, 
                        ResampleType.Linear );

                // A sample rate of -1 is passed; this only works for transforms that do not use
                // the rate.
                var onOffThresholdCycles1 = RunStaticTransforms( 
                    new List<Transform>()
                        {new TransformOnOffThreshold(threshold1, 0)}, 
                    -1,
                    concatenatedCycles[0]);
                
                var onOffThresholdCycles2 = RunStaticTransforms(
                    new List<Transform>()
                        {new TransformOnOffThreshold(threshold2, 0)}, 
                    -1,
                    concatenatedCycles[1]);

                double maxSignalAboveThreshold = 0;
                double overlapBetweenSignals = 0;
                for (int i = 0; i < concatenatedCycles[0].Count; i++)
                {
                    // Counts samples where at least one muscle is on, and the product counts
                    // samples where both are on. For on/off signals 1,1,0,0 and 0,1,1,0 this gives
                    // 3 and 1, so the ratio is 1/3.
                    maxSignalAboveThreshold += (onOffThresholdCycles1[0][i] + onOffThresholdCycles2[0][i] > 0) ? 1 : 0;
                    overlapBetweenSignals += onOffThresholdCycles1[0][i] * onOffThresholdCycles2[0][i];
                }

                // If neither signal crosses its threshold, both counts are 0 and the ratio is 0/0,
                // which is NaN.
                coActivationRatioList.Add(overlapBetweenSignals / maxSignalAboveThreshold);
            }
            
            return (coActivationRatioList, Units.UNKNOWN);
        }
        public static (double, Units) RunCoActivationRatio (List<double> cycles1, List<double> cycles2, double threshold1, double threshold2 )
        {
            var cRatio = RunCoActivationRatio(
                new List<List<double>>() {cycles1},
                new List<List<double>>() {cycles2},
                threshold1, threshold2);

            return (cRatio.Item1[0], cRatio.Item2);
        }


        /// <summary>
        /// It calculates the overlap between the vector regions where both values are 1.
        /// over the amount of total space where at least one value is 1.
        /// Uses the method SENIAMs Method Report CO_Agonist CO_Anagonist Threshold.
        /// Note: Expects the input to be from OnOff Threshold Transforms.
        /// </summary>
        /// <param name="cycle1"></param>
        /// <param name="cycle2"></param>
        /// <returns></returns>
        public static (double, Units) RunCoActivationRatio(List<double> cycle1, List<double> cycle2)
        {
            if (cycle1.Count != cycle2.Count)
            {
                throw new Exception("Unable to Run Co-Activation analysis on unequal on/off threshold cycles.");
            }

            // The inputs must be exactly 0 or 1, so the product and sum below count overlap and
            // union.
            if (cycle1.Any(x => x != 0 && x != 1)
                || cycle2.Any(x => x != 0 && x != 1))
            {
                throw new Exception("Unable to Run Co-Activation analysis if on/off threshold is not provided.");
            }

            double totalVect = 0;
            double sumVect = 0;
            for (int i = 0; i < cycle1.Count; i++)
            {
                totalVect += (cycle1[i] + cycle2[i] > 0) ? 1 : 0;
                sumVect += cycle1[i] * cycle2[i];
            }

            // If both inputs are all zero, this gives 0/0, which is NaN.
            return (sumVect / totalVect, Units.UNKNOWN);
        }

        /// <summary>
        /// Runs a cyclic standardization on a set of cycles with the given length and resample type...
        /// </summary>
        /// <param name="cycles">The set of cycled raw data.</param>
        /// <param name="resampleTo">Number of data points to resample to.</param>
        /// <param name="type">The ResampleType you would like to use to concatenate the data.</param>
        /// <returns></returns>
        public static List<List<double>> RunCyclicStandardizationTransform(List<List<double>> cycles, int resampleTo, ResampleType type)
        {
            return CyclicDomain.CycleStandardization(cycles, resampleTo, type);
        }

        /// <summary>
        /// Transforms the input frames of data into a Phase-Gait diagram. (Kinematics Data)
        /// </summary>
        /// <param name="cycles"></param>
        /// <returns></returns>
        public static List<List<double>> CreateCyclicGraphTransform(List<List<double>> cycles)
        {
            return CyclicDomain.CyclicGraph(cycles);
        }


        /// <summary>
        /// A method that returns the units that go with given Cyclic metrics....
        /// 
        /// Any calculation type not listed returns the input unit.
        /// </summary>
        /// <param name="input">Input the unit type of the input parameter.</param>
        /// <param name="type">The type of CalculationType enum we would like to use to reference this unit for.</param>
        /// <returns>The output unit type for a given calculation type</returns>
        public static Units GetCalculationOutputUnit(Units input, CyclicDomain.CalculationType type)
        {
            // A unit is kept only for calculation types that are not listed here; RootMeanSquare
            // here maps to Percentage, which differs from the co-activation path.
            return type switch
            {
                CyclicDomain.CalculationType.Hurst =>              Units.UNKNOWN,
                CyclicDomain.CalculationType.MeanFrequency =>      Units.Hz,
                CyclicDomain.CalculationType.MeanPower =>          Units.Percentage,
                CyclicDomain.CalculationType.ZeroCrossingRate =>   Units.Seconds,
                CyclicDomain.CalculationType.ZeroCrossingCount =>  Units.UNKNOWN,
                CyclicDomain.CalculationType.CoActivationRatio =>  Units.UNKNOWN,
                CyclicDomain.CalculationType.RootMeanSquare =>     Units.Percentage,
                _ => input
            };
        }

    }
}
