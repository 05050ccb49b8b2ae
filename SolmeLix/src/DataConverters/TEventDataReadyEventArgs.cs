/*
 * Carries one list of event times in seconds for each frame of a parsed batch.
 */
namespace SolmeLix.DataConverters
{
    public class TEventDataReadyEventArgs : EventArgs
    {
        public TEventDataReadyEventArgs(List<double>[] eventData)
        {
            EventData = eventData;
        }

        public List<double>[] EventData { get; }
    }
}
