using System;

namespace SolmeLix.Utils
{
    /// <summary>
    /// Describes an input trigger: a mode, two channels and three pulse counts. The push-button
    /// flags are readonly and only the two-flag constructor can set them, so a trigger built from
    /// channels never carries push-button start or stop.
    /// </summary>
    public class InputTrigger
    {
        public enum InputTriggerType : byte
        {
            DISABLED = 0x00,
            A_START_FALLING_B_STOP_FALLING = 0x01,
            A_START_FALLING_B_STOP_RISING = 0x02,
            A_START_RISING_B_STOP_FALLING = 0x03,
            A_START_RISING_B_STOP_RISING = 0x04,
            A_B_EVENT_MARKING = 0x05,

            /// <summary>
            /// The values in the second group jump from 0x05 to 0x33 instead of continuing in
            /// sequence. Because the enum is byte-backed, each member's number is its raw code.
            /// </summary>
            A_START_STOP_FALLING = 0x33,
            A_START_STOP_RISING = 0x34,
            WINDOW_POSITIVE_LOGIC = 0x35,
            WINDOW_NEGATIVE_LOGIC = 0x36,
            A_EVENT_MARKING = 0x37
        }
        public InputTriggerType Type;
        public TriggerChannelSettings ChannelA;
        public TriggerChannelSettings ChannelB;
        public byte PulseBeforeStart;
        public byte PulseBetweenStartStop;
        public byte PulseAfterStop;

        public readonly bool PushButton1Start;
        public readonly bool PushButton2Stop;

        /// <summary>
        /// Leaves ChannelA and ChannelB null and all pulse counts at 0, so a default trigger equals
        /// another default trigger.
        /// </summary>
        public InputTrigger()
        {
            Type = InputTriggerType.DISABLED;
            PushButton1Start = false;
            PushButton2Stop = false;
        }

        public InputTrigger(InputTriggerType type,
            TriggerChannelSettings chanA,
            TriggerChannelSettings chanB,
            byte pulseBeforeStart = 0,
            byte pulseBetweenStartStop = 0,
            byte pulseAfterStop = 0)
        {
            this.Type = type;
            this.ChannelA = chanA;
            this.ChannelB = chanB;
            this.PulseBeforeStart = pulseBeforeStart;
            this.PulseBetweenStartStop = pulseBetweenStartStop;
            this.PulseAfterStop = pulseAfterStop;
            this.PushButton1Start = false;
            this.PushButton2Stop = false;
        }
        public InputTrigger(bool pushStart, bool pushStop)
        {
            this.Type = InputTriggerType.DISABLED;
            this.PushButton1Start = pushStart;
            this.PushButton2Stop = pushStop;
        }

        /// <summary>
        /// Requires the exact runtime type, so an instance of a derived class is never equal to an
        /// InputTrigger. The static Equals call on the channels treats two null channels as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is null || obj.GetType() != typeof(InputTrigger)) { return false; }
            InputTrigger other = (InputTrigger)obj;
            return ((Type == other.Type)  &&
                    (PulseBeforeStart == other.PulseBeforeStart)  &&
                    (PulseBetweenStartStop == other.PulseBetweenStartStop)  &&
                    (PulseAfterStop == other.PulseAfterStop)  &&
                    (PushButton1Start == other.PushButton1Start)  &&
                    (PushButton2Stop == other.PushButton2Stop)  &&
                    (Equals(ChannelA, other.ChannelA))  &&
                    (Equals(ChannelB, other.ChannelB)));
        }

        public override int GetHashCode()
        {
            // Combines the same eight members that Equals compares, so equal triggers get equal
            // hashes.
            return HashCode.Combine(Type, PulseBeforeStart, PulseBetweenStartStop, PulseAfterStop, PushButton1Start, PushButton2Stop, ChannelA, ChannelB);
        }
    }
    public class OutputTrigger
    {
        public enum OutputTriggerType : byte
        {
            DISABLED = 0x00,
            FALLING_EDGE = 0x01,
            RISING_EDGE = 0x02,
        }
        public TriggerChannelSettings Channel;
        public OutputTriggerType Type;
        /// <summary>
        /// -1 is both the field default and the constructor default, so an OutputTrigger built
        /// without a pulse matches a default one in this field.
        /// </summary>
        public int PulseDuration = -1;
        public OutputTrigger() { Type = OutputTriggerType.DISABLED; }
        public OutputTrigger(OutputTriggerType type, TriggerChannelSettings channel, int pulse = -1)
        {
            Type = type;
            Channel = channel;
            PulseDuration = pulse;
        }
        public override bool Equals(object obj)
        {
            if(obj is null || obj.GetType() != typeof(OutputTrigger)) { return false; }
            OutputTrigger o = (OutputTrigger)obj;
            // Compares the pulse duration, type and channel; a null Channel equals only another
            // null Channel.
            return ((PulseDuration == o.PulseDuration) && (Type == o.Type) && (Equals(Channel, o.Channel)));
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(PulseDuration, Type, Channel);
        }
    }
    /// <summary>
    /// Holds beacon-sync settings. Only the parameterized constructor turns IsEnabled on. The
    /// parameterless one keeps PeriodModifier at 1 and leaves Channel null.
    /// </summary>
    public class BeaconSync
    {
        public bool IsEnabled;
        public bool Division;
        public int PeriodModifier = 1;
        public int PhaseShift;
        public TriggerChannelSettings Channel;
        public BeaconSync() { IsEnabled = false; }
        public BeaconSync(bool division, int periodModifier, TriggerChannelSettings channel, int phaseShift = 0)
        {
            Division = division;
            PeriodModifier = periodModifier;
            PhaseShift = phaseShift;
            Channel = channel;
            IsEnabled = true;
        }
        public override bool Equals(object obj)
        {
            if (obj is null || obj.GetType() != typeof(BeaconSync)) { return false; }
            BeaconSync b = (BeaconSync)obj;
            return IsEnabled == b.IsEnabled && Division == b.Division && PeriodModifier == b.PeriodModifier &&
                PhaseShift == b.PhaseShift && Equals(Channel, b.Channel);
        }
        public override int GetHashCode()
        {
            return HashCode.Combine(IsEnabled, Division, PeriodModifier, PhaseShift, Channel);
        }
    }
    public class TriggerChannelSettings
    {
        public byte Voltage;
        public byte ChannelNumber;

        /// <summary>
        /// Voltage is 0 for 5 V and 1 otherwise. Channel numbers above 4 are not stored and leave
        /// ChannelNumber at its default of 0; for example, channelNum 7 gives channel 0.
        /// </summary>
        public TriggerChannelSettings(bool is5Volts, byte channelNum)
        {
            this.Voltage = (byte)(is5Volts ? 0 : 1);
            if (channelNum >= 0 && channelNum <= 4) { ChannelNumber = channelNum; }
        }
        internal byte GetTriggerChannelSettings()
        {
            // Packs the voltage flag into bit 7 and the channel into the low bits. For example,
            // Voltage 1 with channel 3 gives (1 << 7) | 3 = 131, and Voltage 0 with channel 3
            // gives 3.
            return (byte)((Voltage << 7) | ChannelNumber);
        }
        public override bool Equals(object obj)
        {
            if(obj is null || obj.GetType() != typeof(TriggerChannelSettings)) { return false; }
            TriggerChannelSettings other = (TriggerChannelSettings)obj;
            return (Voltage == other.Voltage && ChannelNumber == other.ChannelNumber);
        }
        public override int GetHashCode()
        {
            // Shifts Voltage above the byte-sized channel so that distinct pairs give distinct
            // hashes. For example, Voltage 1 with channel 2 gives 258.
            return (Voltage << 8) | ChannelNumber;
        }
    }
    /// <summary>
    /// Arming and trigger settings that a data source's input configuration carries.
    /// </summary>
    public abstract class Triggers
    {
        public abstract bool Armed { get; }
        public abstract bool OutputArmed { get; }
        public abstract void Disarm();
        public abstract void SetStart(bool trigger);
        public abstract void SetStop(bool trigger);
        public abstract void SetOutput(bool outputTriggerOn);
        public abstract void SetInputTrigger(InputTrigger trigger);
        public abstract void SetOutputTrigger(OutputTrigger starttrigger, OutputTrigger stoptrigger);
        public abstract void SetEventMarkers(bool marker1, bool marker2);
        public abstract void SetBeacons(BeaconSync beaconsync);
    }
    /// <summary>
    /// Keeps the configured trigger objects alongside a mutable TriggerStatus. The Set methods
    /// write arming flags into Status, and PrepForRun rebuilds Status before a run while keeping
    /// only those arming flags.
    /// </summary>
    public class TrignoTrigger : Triggers
    {
        public bool EventButton1;
        public bool EventButton2;

        public InputTrigger InTrigger;
        public OutputTrigger StartOutTrigger;
        public OutputTrigger StopOutTrigger;
        public BeaconSync BeaconSyncTrigger;

        /// <summary>
        /// Holds per-run state. The arming flags come from the Set methods; the received flags,
        /// frames, times and start/stop flags are cleared by Disarm or PrepForRun.
        /// </summary>
        internal struct TriggerStatus
        {
            internal bool startTrig;
            internal bool stopTrig;
            internal bool outputTrig;

            internal bool startTrigReceived;
            internal bool stopTrigReceived;

            internal uint startFrame;
            internal int startTime;

            internal uint stopFrame;
            internal int stopTime;

            internal bool startFlag;
            internal bool startFlagAnalog;
            internal bool stopFlag;
            internal bool stopFlagAnalog;

        }
        internal TriggerStatus Status;
        /// <summary>
        /// Counts as armed when either the start or the stop trigger is armed.
        /// </summary>
        public override bool Armed { get { return (Status.startTrig || Status.stopTrig); } }
        public override bool OutputArmed { get { return Status.outputTrig; } }
        public bool StartTrig { get { return Status.startTrig; } }
        public bool StopTrig { get { return Status.stopTrig; } }
    
        public TrignoTrigger() 
        { 
            //default everything to off.
            Status.startFrame = 0;
            // Setting the stop frame to uint.MaxValue places it beyond any real frame, so no stop
            // point exists until one is recorded. PrepForRun sets the same pair of values.
            Status.stopFrame = uint.MaxValue;
            InTrigger = new InputTrigger();
            StartOutTrigger = new OutputTrigger();
            StopOutTrigger = new OutputTrigger();
            BeaconSyncTrigger = new BeaconSync();
        }

        /// <summary>
        /// Clears every flag in Status but leaves the frame and time fields unchanged. The
        /// configured InTrigger, output triggers and beacon settings also stay as they are.
        /// </summary>
        public override void Disarm()
        {
            Status.startTrig = false;
            Status.stopTrig = false;
            Status.outputTrig = false;
            Status.startTrigReceived = false;
            Status.stopTrigReceived = false;
            Status.startFlag = false;
            Status.startFlagAnalog = false;
            Status.stopFlag = false;
            Status.stopFlagAnalog = false;
        }
        public override void SetStart(bool trigger)
        {
            Status.startTrig = trigger;
        }
        public override void SetStop(bool trigger)
        {
            Status.stopTrig = trigger;
        }
        public override void SetOutput(bool outputTriggerOn)
        {
            Status.outputTrig = outputTriggerOn;
        }
        public override void SetInputTrigger(InputTrigger trigger)
        {
            InTrigger = trigger;
        }
        /// <summary>
        /// Arms output when either trigger is not DISABLED. Passing two disabled triggers does not
        /// clear an output arming that was set earlier.
        /// </summary>
        public override void SetOutputTrigger(OutputTrigger starttrigger, OutputTrigger stoptrigger)
        {
            StartOutTrigger = starttrigger;
            if(StartOutTrigger.Type != OutputTrigger.OutputTriggerType.DISABLED) { SetOutput(true);  }
            StopOutTrigger = stoptrigger;
            if (StopOutTrigger.Type != OutputTrigger.OutputTriggerType.DISABLED) { SetOutput(true); }
        }
        public override void SetEventMarkers(bool marker1, bool marker2)
        {
            // Push-button settings on the input trigger take priority over the marker arguments.
            // For example, PushButton1Start true and PushButton2Stop false set EventButton1 and
            // startTrig to true and EventButton2 and stopTrig to false, and marker1 and marker2
            // are ignored.
            if (InTrigger.PushButton1Start || InTrigger.PushButton2Stop)
            {
                EventButton1 = InTrigger.PushButton1Start;
                SetStart(InTrigger.PushButton1Start);
                EventButton2 = InTrigger.PushButton2Stop;
                this.SetStop(InTrigger.PushButton2Stop);
            }
            else
            {
                // Only this branch uses the marker arguments; it leaves the start and stop arming
                // untouched.
                this.EventButton1 = marker1;
                this.EventButton2 = marker2;
            }
        }
        public override void SetBeacons(BeaconSync beaconsync)
        {
            BeaconSyncTrigger = beaconsync;
        }
    
        internal void PrepForRun()
        {
            //we need to preserve what the user had setup as far as armed and such.
            bool start = Status.startTrig;
            bool stop = Status.stopTrig;
            bool trigger = Status.outputTrig;
            // Replacing the struct clears every other field to its default, including the received
            // flags, times and start/stop flags. The three saved arming values are then restored.
            Status = new TrignoTrigger.TriggerStatus();
            Status.startTrig = start;
            Status.stopTrig = stop;
            Status.outputTrig = trigger;
            // Reapplies the same start and stop frame values that the constructor uses, because
            // the fresh struct would otherwise leave stopFrame at 0.
            Status.startFrame = 0;
            Status.stopFrame = uint.MaxValue;
        }
    }
}
