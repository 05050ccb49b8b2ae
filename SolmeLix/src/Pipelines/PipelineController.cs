/*
 * Keeps one process-wide registry of pipelines. Each added device becomes a Pipeline that is
 * stored in the PortableIoc container under the device's pipeline identifier, and an ordered id
 * list records it. Reading the pipeline list resolves each id back through the container, and
 * removing by index drops both entries. A frame throughput setting, starting at 2, is kept
 * alongside.
 */
using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using System;
using System.Collections.Generic;

namespace SolmeLix.Pipelines
{
    public sealed class PipelineController
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the controller once, on the first access to Instance.
        /// </summary>
        private static readonly Lazy<PipelineController> Lazy =
            new Lazy<PipelineController>(() => new PipelineController());

        public static PipelineController Instance => Lazy.Value;

        private readonly List<string> mPipelineIds = new List<string>();
        private int mFrameThroughput = 2;

        private PipelineController()
        {
        }

        public List<Pipeline> PipelineIds
        {
            get
            {
                // A fresh list is built on each read, in the order the ids were added, so changing
                // it leaves the registry alone.
                var pipelines = new List<Pipeline>();
                foreach (var s in mPipelineIds)
                {
                    var tmp = PortableIoc.Instance.Resolve<Pipeline>(s);
                    pipelines.Add(tmp);
                }
                return pipelines;
            }
        }

        public void AddPipeline(IEvrelixDevice dev, string localMemoryOverride = "", bool baseMemoryReadOnly = false)
        {
            var tmp = new Pipeline(dev, localMemoryOverride, baseMemoryReadOnly);
            // Unlicensed pipelines, and ids already registered, throw before anything is recorded,
            // so neither the list nor the container changes.
            if (!tmp.VerifyLicense()) throw new PipelineException("Error, product not licensed.");
            PortableIoc.Instance.Register<Pipeline>(x => tmp, dev.PipelineIdentifier);
            mPipelineIds.Add(dev.PipelineIdentifier);
        }

        public void RemovePipeline(int idx)
        {
            // An out-of-range idx throws from the list indexer before Unregister runs, so nothing
            // changes.
            PortableIoc.Instance.Unregister<Pipeline>(mPipelineIds[idx]);
            mPipelineIds.RemoveAt(idx);
        }

        public void SetFrameThroughput(int frameThroughput)
        {
            // Zero and negative values are rejected, and 1 is the smallest value accepted.
            if (frameThroughput < 1)
            {
                throw new Exception("FrameThroughput must be atleast 1");
            }
            mFrameThroughput = frameThroughput;
        }

        public int GetFrameThroughput()
        {
            return mFrameThroughput;
        }
    }
}
