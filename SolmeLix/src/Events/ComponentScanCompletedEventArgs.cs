using System;
using System.Collections.Generic;
using SolmeLix.Components;

namespace SolmeLix.Events;

/// <summary>
/// Information regarding the Components found by a completed system scan
/// </summary>
public class ComponentScanCompletedEventArgs : EventArgs
{
    /// <summary>  Components found by the scan </summary>
    public List<Component> Components;

    /// <summary>  Flag: the scan was part of a recovery </summary>
    public bool IsRecovering;

    /// <summary>  Flag: sensors should be repaired </summary>
    public bool RepairSensors;

    /// <summary>  Sensors with out of date firmware, keyed by sensor </summary>
    public Dictionary<string, (string, string)> OutOfDateSensors = new Dictionary<string, (string, string)>();
}
