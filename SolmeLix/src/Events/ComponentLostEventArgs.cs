using System;
using SolmeLix.Components;

namespace SolmeLix.Events;

/// <summary>
/// Information regarding a recently lost communication connection to Evrelix Components, 
/// primarily used the the ComponentLost event
/// </summary>
public class ComponentLostEventArgs : EventArgs
{
    /// <summary>
    /// Communication has been lost to this specific Component
    /// </summary>
    public Component Component;
}
