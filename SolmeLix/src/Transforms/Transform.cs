/*
 * Base for processing nodes that read samples from bound input channels and write to their own
 * output channels, linked into a graph through ParentNodes and ChildNodes. ConfigureTransform
 * pairs each input with a new output through AddInputOutputPair and records the output-to-input
 * link in ChannelParentMap, which GetParentGuids later reads. Before Process runs,
 * ConnectTransformManager must supply the manager whose Tasks table holds one task per NodeId.
 * Roots start ProcessData on a new task, and children run ProcessData after all their parents'
 * tasks. Reset clears channels and mappings so the node can be configured again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Exceptions;
using SolmeLix.Channels;
using SolmeLix.Channels.Transform;
using SolmeLix.Contracts;
using SolmeLix.Utils;
using System.Threading.Tasks;

namespace SolmeLix.Transforms
{
    public abstract class Transform : ITransform
    {
        /// <summary>
        /// Expected input channel count; VerifyChanCounts compares it with the number of bound
        /// input channels.
        /// </summary>
        protected int mNumInputChans;
        protected int mNumOutputChans;
        internal Dictionary<Guid, Channel> InputChans = new Dictionary<Guid, Channel>();
        internal Dictionary<Guid, Channel> OutputChans = new Dictionary<Guid, Channel>();
        /// <summary>
        /// Keys are output channel Ids; values are the Ids of the input channels each output is
        /// derived from.
        /// </summary>
        protected Dictionary<Guid, Guid[]> ChannelParentMap = new Dictionary<Guid, Guid[]>();
        /// <summary>
        /// NodeIds of upstream nodes; an empty list makes this node a root in Process.
        /// </summary>
        internal List<Guid> ParentNodes = new List<Guid>();
        internal List<Guid> ChildNodes = new List<Guid>();
        private  TransformManager mTransformManager;
        public List<Channel> InputChannels => InputChans.Values.ToList();
        public List<Channel> OutputChannels => OutputChans.Values.ToList();
        protected bool Initialized { get; set; }
        public string Name { get; protected set; }
        internal bool Static { get; set; }
        public TransformType Type { get; protected set; }
        /// <summary>
        /// Key for this node's entry in the manager's Tasks table, which children use to find the
        /// task they wait on.
        /// </summary>
        internal Guid NodeId;
        protected Transform()
        {
            int min = 1;
            int max = 100000000;
            Random r = new Random();
            // Built from three values drawn from Random plus an eight-byte tail, not from
            // Guid.NewGuid.
            NodeId = new Guid(r.Next(min, max), (Int16)r.Next(min, max), (Int16)r.Next(min, max),
                new Byte[8]); //<-create random guid
        }

        /// <summary>
        /// Sets the channel counts up front; null keeps the fresh, empty input, output and
        /// parent maps.
        /// </summary>
        protected Transform(int inputChans, int outputChans, Dictionary<Guid, Channel> inputs,
            Dictionary<Guid, Channel> outputs, Dictionary<Guid, Guid[]> parentMap) : this()
        {
            mNumInputChans = inputChans;
            mNumOutputChans = outputChans;
            InputChans = inputs ?? InputChans;
            OutputChans = outputs ?? OutputChans;
            ChannelParentMap = parentMap ?? ChannelParentMap;
        }

        internal void ConnectTransformManager(TransformManager tm)
        {
            mTransformManager = tm;
        }

        public void AddIChan(Channel ch)
        {
            // The channel is marked bound before the duplicate check, so it stays marked even when
            // the add throws.
            ch.IsBound = true;
            if (InputChans.ContainsKey(ch.Id))
            {
                throw new TransformChainException("Error, cannot add the same input channel twice");
            }
            InputChans.Add(ch.Id, ch);
        }

        public void RemoveIChan(Channel ch)
        {
            // Cleared before the lookup, so the flag is false even when removal throws for a
            // channel that is not bound here.
            ch.IsBound = false;
            if (InputChans.ContainsKey(ch.Id))
            {
                InputChans.Remove(ch.Id);
                if (!(this is TransformRawData))
                    ApiTrace.Message("Removed Input channel with ID {0}", ch.Id);
            }
            else
            {
                throw new ChannelBindingException("Error, Cannot remove an unbound input channel");
            }
        }
        
        public void AddOChan(Channel ch)
        {
            if (this.Static)
            {
                // Static outputs get an unlimited sample capacity; the flag is read only here, so
                // SetStatic must come before the outputs are added for it to apply.
                ch.MaxSampleCount = Int32.MaxValue;
            }

            if (OutputChans.ContainsKey(ch.Id))
            {
                throw new TransformChainException("Error, cannot add the same output channel twice");
            }
            OutputChans.Add(ch.Id, ch);
        }

        public void RemoveOChan(Channel ch)
        {
            if (OutputChans.ContainsKey(ch.Id))
            {
                OutputChans.Remove(ch.Id);
                if (!(this is TransformRawData))
                    ApiTrace.Message("Removed Output channel with ID {0}", ch.Id);
            }
            else
            {
                throw new ChannelBindingException("Error, Cannot remove an unbound output channel");
            }
        }

        public Channel AddInputOutputPair(Channel input, Guid outputID)
        {
            AddIChan(input);

            // The output takes this transform's Name and the input's unit, and the caller-supplied
            // Id is then set over whatever Id the new channel had.
            ChannelTransform output = new ChannelTransform(input, Name, input.Unit);
            output.Id = outputID;
            AddOChan(output);

            // Dictionary.Add throws on a repeated outputID, but AddOChan already rejects that Id
            // first while it is still in OutputChans.
            ChannelParentMap.Add(outputID, new Guid[] { input.Id });

            return output;
        }

        internal void FlushChans()
        {
            foreach (var c in InputChans)
            {
                c.Value.ClearSamples();
            }
            foreach (var c in OutputChans)
            {
                c.Value.ClearSamples();
            }
        }

        public void SetInputChannelCounts(int inputChansCount)
        {
            // Example: with 3 inputs already bound, a limit of 2 throws, while a limit of 3 or
            // more is accepted.
            if (InputChans.Keys.Count() > inputChansCount)
            {
                throw new ChannelBindingException("Error, More Input Channels are already allocated then the maximum allowed");
            }
            mNumInputChans = inputChansCount;
        }

        public void SetOutputChannelCounts(int outputChannelCount)
        {
            mNumOutputChans = outputChannelCount;
        }

        internal void Reset()
        {
            // ChannelParentMap is cleared too, so configuring again with the same output Ids
            // works.
            ChannelParentMap.Clear();
            InputChans.Clear();
            OutputChans.Clear();
            Initialized = false;
        }

        internal virtual void ClearBufferedData()
        {
            // Do nothing by default
        }

        public virtual void ConfigureTransform(List<Channel> inputs)
        {
            ConfigureTransform(inputs, new List<Guid>());
        }

        public virtual void ConfigureTransform(List<Channel> inputs, List<Guid> outputIds)
        {
            // Caller Ids are used only when there is exactly one per input; with 3 inputs and an
            // empty list, each output gets Guid.NewGuid.
            var guidsUsed = inputs.Count == outputIds.Count;

            // Once Initialized, repeated calls add nothing, so a transform is configured only once
            // until Reset.
            if (!Initialized)
            {
                for (int i = 0; i < inputs.Count; i++)
                {
                    AddInputOutputPair(inputs[i], guidsUsed ? outputIds[i] : Guid.NewGuid());
                }
                SetInputChannelCounts(inputs.Count);
                SetOutputChannelCounts(inputs.Count);
            }

            Initialized = true;
        }

        public abstract void ProcessData();

        public Guid[] GetParentGuids(Channel OutputChan)
        {
            return this.ChannelParentMap[OutputChan.Id];
        }

        internal void DisconnectTransformManager()
        {
            mTransformManager = null;
        }

        internal NodeType GetNodeType()
        {
            // Checked before parents, so a node with neither parents nor children counts as LEAF,
            // not ROOT.
            if (ChildNodes.Count == 0)
            {
                return NodeType.LEAF;
            }
            if (ParentNodes.Count == 0)
            {
                return NodeType.ROOT;
            }

            return NodeType.PARENT;

        }

        internal bool VerifyChanCounts()
        {
            // True only when both bound counts equal the counts set by SetInputChannelCounts and
            // SetOutputChannelCounts.
            return (InputChans.Count == mNumInputChans && OutputChannels.Count == mNumOutputChans);
        }
        public virtual bool VerifyChanConfiguration()
        {
            return true;
        }

        /// <summary>
        /// Checked by GenerateTopology once the channels are bound; transforms that depend on
        /// their inputs' sample rate set themselves up here.
        /// </summary>
        public virtual bool VerifySampleRates()
        {
            return true;
        }

        internal void Process()
        {
            if (ParentNodes.Count == 0)
            {
                ProcessRoot();
                return;
            }

            ProcessChild();
        }

        private void ProcessChild()
        {
            // Reads the parent tasks from the manager, so each parent's Process must already have
            // stored its task; the continuation runs once all parents finish, whether or not they
            // faulted.
            mTransformManager.Tasks[NodeId] = Task.Factory
                    .ContinueWhenAll(GetParentTasks(ParentNodes).ToArray(),
                    tasks => { UpdateChild(); }, TaskContinuationOptions.AttachedToParent);
        }
        private void ProcessRoot()
        {
            // Roots have no task to wait on, so they start at once.
            mTransformManager.Tasks[NodeId] = Task.Factory
                    .StartNew(UpdateNode, TaskCreationOptions.AttachedToParent);
        }

        private void UpdateChild()
        {
            this.ProcessData();
        }

        private void UpdateNode()
        {
            this.ProcessData();
        }

        public virtual void SetStatic(bool isStatic)
        {
            Static = isStatic;
        }
        private List<Task> GetParentTasks(List<Guid> idxs)
        {
            return idxs.Select(t => mTransformManager.Tasks[t]).ToList();
        }
    }
}
