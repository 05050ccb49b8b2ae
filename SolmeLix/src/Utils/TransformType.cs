/*
 * Kind of a transform: time series, event or frequency series.
 */
namespace SolmeLix.Utils
{
    public enum TransformType
    {
        TimeSeries,
        Event,
        FrequencySeries
    }
}
