using System;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Holds an event id and its time as a double.
    /// </summary>
    public class EventData // this structure is built as i expect we will have multiple event markers in the future.
    {
        public Guid Id { get; }
        public double EventTime;

        public EventData(Guid id, double eventTime)
        {
            this.Id = id;
            this.EventTime = eventTime;
        }

    }
}
