namespace SolmeLix.Utils.TrignoLink
{
    /// <summary>
    /// Results of selecting a Link sensor (LinkUtils.SelectSensor). OK is 0, the same value the
    /// BLE connection result byte has on success.
    /// </summary>
    internal static class Sensor
    {
        internal enum CONNECT_RESULT
        {
            OK,
            ERROR
        }
    }
}
