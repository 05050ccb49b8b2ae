using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Configurations;
using SolmeLix.Events;
using SolmeLix.Frames;
using SolmeLix.Utils;

namespace SolmeLix.Components
{
    /// <summary>
    /// Base of every sensor a data source registers: identity, selection state, channels and the
    /// configuration that builds them.
    /// </summary>
    public abstract class Component
    {
        /// <summary>
        /// Data sources subscribe when the component is registered.
        /// </summary>
        public event EventHandler<ComponentPropChangedEventArgs> PropertiesAvailable = delegate { };

        protected Component(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
        public string FriendlyName { get; set; }
        public string InternalName { get; set; }
        public SelectionState State { get; set; }
        public int PairNumber { get; set; }
        public List<Channel> Chans { get; set; } = new List<Channel>();

        /// <summary>
        /// Whether the component may be split into its channels by the transforms.
        /// </summary>
        public bool DecompIsAllowed { get; set; } = true;

        /// <summary>
        /// Delay of the sensor's own signal path, handed to the time alignment of its frames.
        /// </summary>
        public double SensorDelay { get; set; }

        internal ComponentConfig InternalConfiguration { get; set; }
        internal ComponentProperties InternalProperties { get; set; }

        /// <summary>
        /// Decoder state the component keeps between frames.
        /// </summary>
        internal Dictionary<string, object> InternalFields = new Dictionary<string, object>();

        /// <summary>
        /// Settings a user gives the sensor, such as a VO2 mask size.
        /// </summary>
        public Dictionary<string, object> UserDefinedFields = new Dictionary<string, object>();

        internal virtual void UpdateConfiguration(ComponentConfig config)
        {
            InternalConfiguration = config;
        }

        /// <summary>
        /// Builds Chans from the current configuration.
        /// </summary>
        internal abstract void LoadConfiguration();

        internal virtual void UnloadConfiguration()
        {
            Chans.Clear();
        }

        internal abstract void ParseFrames(FwFrame f);

        /// <summary>
        /// Gives every channel the frame's start time offset (microseconds into the frame).
        /// </summary>
        protected void AddTimeOffsets(double startTime)
        {
            foreach (var chan in Chans)
            {
                chan.AddOffset((int)startTime);
            }
        }
    }
}
