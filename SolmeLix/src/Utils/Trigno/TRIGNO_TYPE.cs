namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// The kinds of receiver BaseComms talks to. The kind picks the transport: CENTRO goes through
    /// the TrignoCentro native library, BASESTATION through SLUSBXpressDLL, and LITE and LINK
    /// through the serial port (TrignoLite / TrignoLiteSerialComm).
    /// </summary>
    public enum TRIGNO_TYPE
    {
        BASESTATION,
        CENTRO,
        LITE,
        LINK
    }
}
