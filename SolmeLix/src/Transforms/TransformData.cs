using System;
using System.Collections.Generic;
using SolmeLix.Channels;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Used in conjunction with the Transform Manager
    /// Split out apart from the chan.Data.Last() because it allows you to decide what the
    /// output is if you want to continually spit out a certain amount of data... Or just spit out
    /// the single last sample on continual running.
    /// </summary>
    public class TransformData {

        /// <summary>
        /// The Data associated with the TransformData Object.
        /// </summary>
        public List<double> Data;

        /// <summary>
        /// The Id/Guid of the TransformData.
        /// </summary>
        public Guid Id { get; }


        /// <summary>
        /// Constructor for the TransformData.
        /// </summary>
        /// <param name="id">Id that this is going to map back to...</param>
        /// <param name="data">The list of data that the transform is going to do...</param>
        public TransformData(Guid id, IReadOnlyList<double> data) {
            this.Id = id;
            this.Data = new List<double>();

            // The samples are copied, so flushing the source channel later does not empty this
            // data.
            this.Data.AddRange(data);
        }


    }
}
