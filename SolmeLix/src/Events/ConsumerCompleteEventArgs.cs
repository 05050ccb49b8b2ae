using System;

namespace SolmeLix.Events
{
    /// <summary>
    /// Flags if a worker thread (used for threading purposes during data collection only) completed,
    /// and whether it completed because the user canceled the collection (Collection.Stop), or simply
    /// ended after reaching a threshold
    /// (i.e., n samples collected, n seconds collected, n frames received, ...)
    /// </summary>
    public class ConsumerCompleteEventArgs : EventArgs
    {
        /// <summary>  Flag: user canceled (Collection.Stop command) </summary>
        public bool Canceled
        {
            // False means the worker ended on its threshold rather than through a user stop.
            get; set;
        }
    }
}
