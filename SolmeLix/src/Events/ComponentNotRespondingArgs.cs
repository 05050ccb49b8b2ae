/*
 * Event data naming the Component that has stopped responding.
 */
using System;
using SolmeLix.Components;

namespace SolmeLix.Events
{
    public class ComponentNotRespondingArgs : EventArgs
    {
        public Component Component;
    }
}
