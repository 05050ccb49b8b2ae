using System;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class BufferChannelData
    {
        /// <summary>
        /// 
        /// </summary>
        public string ChannelName { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public int ChannelId { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public Double[] Data { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public int LeftoverDataId { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public int PastNumberOfPasses { get; set; }
    }
}
