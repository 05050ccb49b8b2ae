using System;
using System.Collections.Generic;

namespace SolmeLix.Events;

/// <summary>
/// Messge regarding a completed data collection
/// </summary>
public class CollectionCompleteEvent : EventArgs
{
    /// <summary>
    /// Possible user message to include
    /// </summary>
    public string msg;

    /// <summary>
    /// Collection was successful
    /// </summary>
    public bool CollectionSuccessful { get; set; } = true;

    /// <summary>
    /// Exceptions thrown during the collection
    /// </summary>
    public List<System.Exception> Exceptions { get; set; } = [];
}
