namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// Values every Trigno receiver shares.
    /// </summary>
    public static class TrignoConstants
    {
        /// <summary>
        /// Length of one Trigno frame in microseconds (13.5 ms).
        /// </summary>
        public const int FRAME_MICROSECONDS = 13500;
    }
}
