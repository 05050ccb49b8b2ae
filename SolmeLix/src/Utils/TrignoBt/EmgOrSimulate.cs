namespace SolmeLix.Utils.TrignoBt
{
    /// <summary>
    /// What the sensor's data stream carries (BtCmd.SetDataStream): its EMG input, or a signal the
    /// sensor simulates.
    /// </summary>
    public enum EmgOrSimulate
    {
        Emg,
        Simulate
    }
}
