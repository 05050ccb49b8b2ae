/*
 * Builds the transform graph for a pipeline and returns an OutputConfig that maps each produced
 * channel Id back to its source. When built with a Pipeline, every allocated component of every
 * data source first gets a raw-data transform. User TransformSets are then chained so that each
 * transform consumes the previous one's outputs. Every setup clears the manager's transform list
 * first, so each call replaces the previous graph rather than extending it.
 */
using SolmeLix.Channels;
using SolmeLix.Configurations;
using SolmeLix.Contracts;
using SolmeLix.Pipelines;
using SolmeLix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    public class TransformConnector
    {
        private readonly Pipeline _pipeline;
        private readonly ITransformManager _transformManager;

        public TransformConnector(Pipeline CurrentPipeline)
        {
            _pipeline = CurrentPipeline;
            _transformManager = CurrentPipeline.TransformManager;
        }

        /// <summary>
        /// Leaves _pipeline null, so SetupTransforms skips the raw-data stage; SetUpRawData needs
        /// the Pipeline constructor.
        /// </summary>
        public TransformConnector(ITransformManager CurrentTransformManager)
        {
            _transformManager = CurrentTransformManager;
        }

        public OutputConfig SetUpRawData()
        {
            ClearTransforms();

            OutputConfig newConfig = new OutputConfig();
            foreach (DataSources.DataSource ds in _pipeline.mDataSources.Values)
            {
                // Only allocated components are used, taken in PairNumber order, with one raw
                // transform for each.
                foreach (Components.Component comp in ds.ComponentRegistry.Values.OrderBy(x => x.PairNumber).Where(a=>a.State == SelectionState.Allocated))
                {
                    Transform raw = new TransformRawData();
                    _transformManager.AddTransform(raw);
                    raw.ConfigureTransform(comp.Chans.ToList());
                    ApiTrace.Message($"Configured {raw} with ID {raw.NodeId}");

                    foreach (Channel ch in raw.OutputChannels)
                    {
                        // Raw outputs map to the owning component's Id rather than to a channel
                        // Id.
                        newConfig.MapGuid(ch.Id, comp.Id);
                    }
                    newConfig.NumChannels += raw.OutputChannels.Count;
                }
            }
            return newConfig;
        }

        public OutputConfig SetupTransforms(List<TransformSet> transformConfiguration)
        {
            return SetupTransforms(new List<Transform>(),transformConfiguration);
        }

        public OutputConfig SetupTransforms(List<Transform> transforms,List<TransformSet> transformConfiguration)
        {
            // Maps each output to the input Ids recorded in its transform's ChannelParentMap.
            void mapInputAndOutputChannels(OutputConfig outConfig, Transform transform) {
                foreach (Channel outCh in transform.OutputChannels)
                {
                    outConfig.MapGuid(outCh.Id, transform.GetParentGuids(outCh));
                }
            }
            ClearTransforms();

            OutputConfig newConfig = new OutputConfig();

            //add raw data transform or manuel add connect transform

            if(_pipeline != null)
            {
                // SetUpRawData clears the list again and returns a new config that replaces the
                // empty one.
                newConfig = SetUpRawData();
            }

            // Pre-built transforms are added as they are, without configuring; their existing
            // outputs are mapped, but they add nothing to NumChannels.
            foreach (Transform t in transforms)
            {
                _transformManager.AddTransform(t);
                mapInputAndOutputChannels(newConfig,t);
            }

            //Add configured transforms to transform chains & connect inputs & outputs of transfomrs in chains
            foreach (TransformSet set in transformConfiguration)
            {
                List<Channel> inChans = set.mChannelGroup;
                List<Channel> outChans = new List<Channel>();
                foreach (Transform t in set.mTransformPath)
                {
                    // Inputs are marked bound before each transform in the chain takes them.
                    foreach (Channel ch in inChans) { ch.IsBound = true;}
                    _transformManager.AddTransform(t);
                    t.ConfigureTransform(inChans);
                    ApiTrace.Message($"Configured {t} with ID {t.NodeId}");
                    mapInputAndOutputChannels(newConfig,t);
                    // Example: a set of 4 channels through A then B, each with one output per
                    // input, feeds A's 4 outputs into B, and only B's 4 outputs count toward
                    // NumChannels.
                    inChans = t.OutputChannels; //Store outputs channels for  connecting chained transforms
                    outChans = t.OutputChannels;
                }
                //Set new config channel count
                newConfig.NumChannels += outChans.Count;
            }

            return newConfig;
        }

        public OutputConfig SetupTransforms()
        {
            ClearTransforms();

            OutputConfig newConfig = new OutputConfig();

            if (_pipeline != null)
            {
                newConfig = SetUpRawData();
            }

            return newConfig;
        }

        public OutputConfig SetupTransforms(TransformSet transformConfiguration)
        {
            List<TransformSet> transformSets = new List<TransformSet> { transformConfiguration };

            return SetupTransforms(transformSets);
        }

        [Obsolete("This method is deprecated, switched to SetupTransforms(List<TransformSet> transfromConfiguration).")]
        public (OutputConfig newConfig, Dictionary<Channel, string> outputs) SetupTransforms(Dictionary<Transform, List<Components.Component>> selectedTransforms)
        {
            ClearTransforms();

            OutputConfig newConfig = new OutputConfig();
            Dictionary<Channel, string> outputs = new Dictionary<Channel, string>();

            foreach (Transform k in selectedTransforms.Keys)
            {
                List<Components.Component> comps = selectedTransforms[k];

                Transform t = k;
                _transformManager.AddTransform(t);

                List<Channel> inChans = new List<Channel>();
                // The typed foreach casts each component, so a component of any other type throws
                // InvalidCastException.
                foreach (Components.TrignoRf.SensorTrignoRf comp in comps)
                {
                    inChans.AddRange(comp.Chans);
                }
                t.ConfigureTransform(inChans);
                ApiTrace.Message($"Configured {t} with ID {t.NodeId}");

                newConfig.NumChannels += t.OutputChannels.Count;

                int i = 0;
                foreach (Channel ch in t.OutputChannels)
                {
                    outputs.Add(ch, ch.Name);
                    // Outputs map to inputs by position, which holds for transforms that create
                    // one output per input.
                    newConfig.MapGuid(t.OutputChannels[i].Id, t.InputChannels[i].Id);
                    i++;
                }
            }

            return (newConfig, outputs);
        }

        private void ClearTransforms()
        {
            // Only the list is cleared; transforms and channels from earlier setups are not Reset.
            _transformManager.TransformList.Clear();
        }
    }
}
