using System;
using SolmeLix.Components;

namespace SolmeLix.Events;

/// <summary>
/// Information regarding a newly added Evrelix Component during a system scan, primarily used by
/// the ComponentAdded and ComponentAddedToSystem events
/// </summary>
public class ComponentAddedEventArgs : EventArgs
{
    /// <summary>
    /// The component that was newly added to the system scan
    /// </summary>
    public Component Component;
}
