/*
 * Event data carrying the Component that was removed from the system.
 */
using SolmeLix.Transforms;
using System;

namespace SolmeLix.Events
{
    public class ComponentRemovedEventArgs : EventArgs
    {
        public Components.Component Component;
    }
}
