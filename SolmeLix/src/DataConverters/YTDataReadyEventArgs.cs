/*
 * Carries the parsed time-value series of a batch, with one channel dictionary per frame.
 */
namespace SolmeLix.DataConverters
{
    public class YTDataReadyEventArgs : EventArgs
    {
        public YTDataReadyEventArgs(Dictionary<Guid, List<(double time, double value)>>[] yTData)
        {
            YTData = yTData;
        }

        public Dictionary<Guid, List<(double time, double value)>>[] YTData { get; }
    }
}
