/*
 * Units a channel value can carry, from voltages and motion to power, flow, temperature and time.
 * UNKNOWN is not last: it is 37, and MicroVolt follows it at 38.
 */
namespace SolmeLix.Utils
{
    public enum Units
    {
        VOLTS,
        MILLIVOLTS,
        G,
        MICROTESLA,
        DEG_S,
        DEGS,
        Quaternion,
        QuaternionAccuracy,
        Orientation,
        OrientationAccuracy,
        Hz,
        Percentage,
        N_4cm2,
        N,
        Revolutions,
        g_dl,
        BPM,
        METERS_SECOND,
        METERS,
        RPM,
        RADIANS_S,
        Nm,
        WATTS,
        Amplitude,
        Kilograms,
        Cycle,
        L,
        L_min,
        mL_kg_min,
        mL_min,
        BrPM,
        Celsius,
        Fahrenheit,
        Ounces,
        Milligrams,
        Milliseconds,
        Seconds,
        UNKNOWN,
        MicroVolt
    }
}
