/*
 * Kinds of data a channel carries: EMG and analog signals, derived measures such as RMS and median
 * frequency, physiological, fitness and environmental readings, and Event. Values are implicit
 * from EMG at 0 to UNKNOWN at 39, so inserting a member shifts every later value.
 */
namespace SolmeLix.Utils
{
    public enum ChannelTypes
    {
        EMG,
        ANALOG,
        RMS,
        ArithmeticMean,
        MedianFrequency,
        ACC,
        GYRO,
        MAG,
        ORIENTATION,
        ACCURACY,
        Debug,
        SkinCheck,
        Pressure,
        HeartRate,
        SaturatedHemoglobinPercentage,
        TotalHemoglobinConcentration,
        Count,
        Speed,
        Distance,
        AverageCadence,
        AverageAngularVelocity,
        AverageTorque,
        AveragePower,
        Coordinate,
        Progress,
        BreathState,
        RF,
        Tv,
        Ve,
        VO2,
        FeO2,
        Temperature,
        Humidity,
        Frequency,
        EKG,
        Event,
        FluidLoss,
        ElectrolyteLoss,
        ACRMS,
        UNKNOWN
    }
}
