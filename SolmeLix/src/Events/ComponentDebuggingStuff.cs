using System;

namespace SolmeLix.Events;

/// <summary>
/// Debug message about a Component
/// </summary>
public class ComponentDebuggingStuff : EventArgs
{
    /// <summary>  Debug message text </summary>
    public string Message;
}
