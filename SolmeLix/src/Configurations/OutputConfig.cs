using System;
using System.Collections.Generic;

namespace SolmeLix.Configurations
{
    /// <summary>
    /// Maps every output channel to the channels or components it is computed from, so an output
    /// can be traced back to its sources.
    /// </summary>
    public class OutputConfig
    {
        private readonly Dictionary<Guid, Guid[]> mParents = new Dictionary<Guid, Guid[]>();

        public int NumChannels { get; set; }

        public void MapGuid(Guid output, Guid parent)
        {
            MapGuid(output, new[] { parent });
        }

        public void MapGuid(Guid output, Guid[] parents)
        {
            mParents[output] = parents;
        }

        /// <summary>
        /// The ids at the top of the output's ancestry, in the order they are reached. An id that
        /// was never mapped, or is mapped to itself (raw data), is its own top parent.
        /// </summary>
        public IReadOnlyList<Guid> GetTopParent(Guid id)
        {
            var tops = new List<Guid>();
            if (!mParents.TryGetValue(id, out var parents))
            {
                tops.Add(id);
                return tops;
            }

            foreach (var parent in parents)
            {
                foreach (var top in parent == id ? new List<Guid> { id } : GetTopParent(parent))
                {
                    if (!tops.Contains(top))
                    {
                        tops.Add(top);
                    }
                }
            }
            return tops;
        }
    }
}
