/*
 * Internal event data handing one FrameData result to its subscribers.
 */
using System;
using SolmeLix.Transforms;

namespace SolmeLix.Events
{
    internal class DataReadyEventArgs : EventArgs
    {
        public FrameData Data { get; set; }       
    }
}
