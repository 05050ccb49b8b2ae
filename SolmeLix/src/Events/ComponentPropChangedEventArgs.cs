using System;
using SolmeLix.Components;
using SolmeLix.Exceptions;

namespace SolmeLix.Events;

/// <summary>
/// Information regarding a change to one or more properties of a Evrelix Component
/// "Properties" in this sense are user active settings like channel of a sensor, boost of a base,...
/// so these are modifiable
/// </summary>
public class ComponentPropChangedEventArgs : EventArgs
{
    /// <summary>
    /// Constructor to preset particular property values
    /// </summary>
    /// <param name="prop">property values of the component</param>
    public ComponentPropChangedEventArgs(ComponentProperties prop)
    {
        mProperties = prop;
    }
        
    /// <summary>
    /// Get properties assocaited with a Trigno RF component
    /// </summary>
    /// <returns>Prop values for Trigno RF</returns>
    public TrignoProperties GetTrignoRf()
    {
        // Throws instead of returning null when the stored properties are not Trigno properties.
        if (mProperties is not TrignoProperties wlProp)
        {
            throw new ComponentException("Error: attempting to get rf properties from non-rf component");
        }

        return wlProp;
    }
        
    /// <summary>  The component that had a property change (i.e., setting for that component) </summary>
    public Component Component;
        
    /// <summary>  Property associated with this event </summary>
    private readonly ComponentProperties mProperties;
}
