using System;
using System.Collections.Generic;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Used by SensorData... 
    /// </summary>
    public class ChannelData
    {
        /// <summary>
        /// The Channel Guid for which data this is...
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Channel Based Data...
        /// </summary>
        public List<double> Data;

        /// <summary>
        /// Channel Based Trigger Data...
        /// </summary>
        public List<Boolean> TriggeringFlagsBySample;

        /// <summary>
        /// Constructor of the Channel Data.
        /// </summary>
        public ChannelData(Guid id)
        {
            // Both lists start empty and are filled by the caller, one entry per sample.
            this.Id = id;
            this.Data = new List<double>();
            this.TriggeringFlagsBySample = new List<Boolean>();
        }
    }
}
