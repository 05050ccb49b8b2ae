/*
 * Result of parsing one frame: a (time, value) list for each channel id, plus the frame's event
 * times in seconds.
 */
namespace SolmeLix.DataConverters
{
    public class YTData
    {
        public Dictionary<Guid, List<(double time, double value)>> ParsedData;
        public List<double> ParsedEvents;
        public YTData()
        {
            ParsedData = new Dictionary<Guid, List<(double time, double value)>>();
            ParsedEvents = new List<double>();
        }
    }
}
