using System;

namespace SolmeLix.Events;

/// <summary>
/// Messge regarding a system scan attempting to locate all connected Evrelix Components
/// It is up to the subscribing application to handle potential connection failures to
/// specific Evrelix Components
/// </summary>
public class ScanCompletedEvent : EventArgs
{
    /// <summary>
    /// Potential user message to include
    /// </summary>
    public string msg;
}
