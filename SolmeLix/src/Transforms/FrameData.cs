using System;
using System.Collections.Generic;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Created when incoming sensor data is received.
    /// </summary>
    public class FrameData
    {
        /// <summary>
        /// The Processed Frame Number
        /// </summary>
        public UInt32 FrameNumber { get; }

        /// <summary>
        /// Is this frame the first frame of the recording with all sensors triggered...
        /// </summary>
        public Boolean IsStartFrame { get; }

        /// <summary>
        /// Is this frame the last frame of the recording...
        /// </summary>
        public Boolean IsStopFrame { get; }
        /// <summary>
        /// These offsets only mean something together with IsStartFrame and IsStopFrame; they
        /// default to 0.
        /// </summary>
        public UInt16 StartTriggerOffset { get; }
        public UInt16 StopTriggerOffset { get; }

        /// <summary>
        /// The marked event data, does not include IMU (it rides along SensorData)
        /// </summary>
        public EventData[] EventMarkers { get; }

        /// <summary>
        /// Information about the radio channel associated frame 
        /// (including which sensors sent data as well as missed ACKS ...
        /// </summary>
        public Dictionary<uint, Dictionary<int,string>> RadioData;

        /// <summary>
        /// An array of individual Sensor Data ...
        /// </summary>
        public SensorData[] SensorData { get; }

        /// <summary>
        /// An array of individual transform data...
        /// </summary>
        public TransformData[] TransformData { get; }

        /// <summary>
        /// This is the constructor for the actual frame information that has all the data for any given frame...
        /// </summary>
        public FrameData(UInt32 fn, SensorData[] sensorData, TransformData[] transformChannels, Dictionary<uint, Dictionary<int,string>> radioData, EventData[] eventMarkers, Boolean startFrame=false, Boolean stopFrame=false, UInt16 startTriggerOffset=0, UInt16 stopTriggerOffset=0)
        {
            // The arrays and radioData are stored as given, not copied.
            FrameNumber = fn;
            this.SensorData = sensorData;
            this.TransformData = transformChannels;
            IsStartFrame = startFrame;
            IsStopFrame = stopFrame;
            StartTriggerOffset = startTriggerOffset;
            StopTriggerOffset = stopTriggerOffset;
            EventMarkers = eventMarkers;
            // Unlike the other members, RadioData is a public field and can be replaced after
            // construction.
            RadioData = radioData;
        }
    }
}
