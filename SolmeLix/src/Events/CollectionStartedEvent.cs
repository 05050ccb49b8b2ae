using System;

namespace SolmeLix.Events;

/// <summary>
/// Timely message about the start of a data collection
/// </summary>
public class CollectionStartedEvent : EventArgs
{
    /// <summary>
    /// Possible user message to include
    /// </summary>
    public string msg;
}
