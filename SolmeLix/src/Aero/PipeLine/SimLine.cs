/*
 * Configures a simulated pipeline. ConfigurePipeline registers a single-sensor SimDsConfig in the
 * shared PortableIoc container and applies it to the controller's pipeline at PipelineIdx. It then
 * builds output transforms through a TransformConnector over SimPipeline, applies them, and sets
 * run time and timeout, printing timing to the console. GenerateTransforms is an older route that
 * builds one raw-data transform by hand from the allocated simulated sensors and maps each output
 * channel id to its sensor id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SolmeLix.Channels;
using SolmeLix.Channels.Simulated;
using SolmeLix.Channels.Transform;
using SolmeLix.Components;
using SolmeLix.Components.Simulated;
using SolmeLix.Configurations;
using SolmeLix.Configurations.DataSource;
using SolmeLix.Exceptions;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;

namespace Aero.PipeLine {
    public class SimLine {
        private readonly Pipeline SimPipeline;
        private bool[] sensorFlag;
        private bool m_streamTimer;
        private int m_streamTime;
        /// <summary>
        /// Used only by GenerateTransforms; ConfigurePipeline builds a new TransformConnector
        /// instead.
        /// </summary>
        private readonly SolmeLix.Contracts.ITransformManager TransformManager;
        /// <summary>
        /// Index into PipelineController.Instance.PipelineIds; input, output, run time and timeout
        /// are all applied to that entry, not through SimPipeline.
        /// </summary>
        private readonly int PipelineIdx;
        public SimLine(SolmeLix.Contracts.ITransformManager TransformManager, Pipeline SimPipeline, int PipelineIdx) {
            this.TransformManager = TransformManager;
            this.SimPipeline = SimPipeline;
            this.PipelineIdx = PipelineIdx;
        }

        public Boolean ConfigurePipeline(List<TransformSet> transfroms)
        {
            Stopwatch generationTime = new Stopwatch();
            generationTime.Start();
            SimDsConfig inputConfiguration = new SimDsConfig();
            inputConfiguration.NumberOfSensors = 1;
            // Any SimDsConfig already registered under the empty key is removed first, so
            // resolving it returns the instance built by this call. The factory hands back that
            // one captured object on every resolve.
            if(PortableIoc.Instance.CanResolve<SimDsConfig>(""))
                PortableIoc.Instance.Unregister<SimDsConfig>("");
            PortableIoc.Instance.Register<SimDsConfig>(ioc => inputConfiguration, "");
            // Set on the shared controller before the input step, so it stays changed even when
            // that step fails.
            PipelineController.Instance.SetFrameThroughput(1);
            try
            {
                // Any error from applying the input configuration ends setup, and false is returned.
                PipelineController.Instance.PipelineIds[PipelineIdx].ApplyInputConfigurations(inputConfiguration);
            }
            catch
            {
                // Returning here leaves the IoC registration and frame throughput from above in
                // place; a bad PipelineIdx fails inside the try as well.
                return false;
            }
            
            var ct2 = new Stopwatch();
            ct2.Start();
            // Transforms are built against SimPipeline, while the resulting configuration is
            // applied to the pipeline at PipelineIdx below.
            OutputConfig configuration = new TransformConnector(SimPipeline).SetupTransforms(transfroms);
            ct2.Stop();
            Console.WriteLine("generate transforms time (ms): " + ct2.ElapsedMilliseconds.ToString());
            // generationTime spans input setup and transform building; ct2 covers the transform
            // step only.
            generationTime.Stop();

            Console.WriteLine("Transform total time elapsed (ms): {0}", generationTime.ElapsedMilliseconds);

            PipelineController.Instance.PipelineIds[PipelineIdx].ApplyOutputConfigurations(configuration);
            
            // A stream time is used only when m_streamTimer is on and m_streamTime is positive.
            // With the timer on and a time of 0, RunTime still becomes int.MaxValue.
            if (m_streamTimer && m_streamTime > 0)
            {
                PipelineController.Instance.PipelineIds[PipelineIdx].RunTime = m_streamTime;
            }
            else
            {
                PipelineController.Instance.PipelineIds[PipelineIdx].RunTime = int.MaxValue;
            }

            PipelineController.Instance.PipelineIds[PipelineIdx].TimeoutWithSHPF(0, 0);

            return true;
        }

        public Boolean ConfigurePipeline()
        {
            // Same setup with no transforms selected.
            return ConfigurePipeline(new List<TransformSet>());
        }
        /// <summary>
        /// This version of the sim pipeline configuration is obsolete. Only valid for SimTrigno Emg Channels.
        /// </summary>
        /// <returns></returns>
        [Obsolete("This method is deprecated, switched to SetupTransforms via TransformConnector.")]
        public OutputConfig GenerateTransforms()
        {
            // Clears the pipeline's own transform list, while the count check and the additions
            // below go through the TransformManager given to the constructor.
            SimPipeline.TransformManager.TransformList.Clear();

            int numSensors = 0;
            int numTotalChannels = 0;
            // Counts only Allocated sensors. For example, two allocated sensors with 4 and 2
            // channels give numSensors 2 and numTotalChannels 6.
            for (int i = 0; i < SimPipeline.TrignoSimulatedManager.Components.Count; i++)
            {
                if(SimPipeline.TrignoSimulatedManager.Components[i].State == SelectionState.Allocated)
                {
                    SensorSim sensor = SimPipeline.TrignoSimulatedManager.Components[i];
                    numSensors++;
                    numTotalChannels += sensor.SimChannels.Count;
                }
            }

            // A raw-data transform sized to the total channel count is added only when the manager
            // has none; otherwise the first existing transform is reused.
            if (TransformManager.TransformList.Count == 0)
            {
                TransformRawData rd1 = new TransformRawData();

                rd1.SetInputChannelCounts(numTotalChannels);
                rd1.SetOutputChannelCounts(numTotalChannels);

                TransformManager.AddTransform(rd1);
            }

            var trans = TransformManager.TransformList[0];

            OutputConfig configuration = new OutputConfig();
            configuration.NumChannels = numTotalChannels;

            // channelIdx runs across all allocated sensors in list order. With sensors of 4 and 2
            // channels, outputs 0 to 3 map to the first sensor's id and 4 to 5 to the second's.
            int channelIdx = 0;
            foreach (SensorSim item in SimPipeline.TrignoSimulatedManager.Components)
            {
                if (item.State == SelectionState.Allocated)
                {
                    for (int i = 0; i < item.SimChannels.Count; i++)
                    {
                        ChannelSim channelSim = item.SimChannels[i];
                        // Each output copies its input's frame interval and samples per frame, in
                        // volts with fixed timing.
                        ChannelTransform chOut = new ChannelTransform(channelSim.FrameInterval,
                            channelSim.SamplesPerFrame,
                            Units.VOLTS, ChannelTiming.Fixed);
                        TransformManager.AddInputChannel(trans, channelSim);
                        TransformManager.AddOutputChannel(trans, chOut);
                        configuration.MapGuid(trans.OutputChannels[channelIdx].Id, item.Id);
                        channelIdx++;
                    }
                }
            }
            return configuration;
        }
    }
}
