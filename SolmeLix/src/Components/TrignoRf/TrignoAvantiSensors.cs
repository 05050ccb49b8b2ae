/*
 * Defines thirteen Trigno RF sensor classes, each a thin subclass of SensorTrignoRf that differs
 * from the others only in the display name and the TrignoSensorType value it hands to the base
 * constructor. Every constructor runs the same three steps once the base has run: mark the sensor
 * Available, store the first entry of Configuration.SampleModes as DefaultMode, and pass that mode
 * to SelectSampleMode. The base constructor must leave Configuration holding a non-empty
 * SampleModes sequence for the type, because First throws InvalidOperationException on an empty
 * one. A new sensor kind added here follows the same steps in the same order.
 */
using System;
using System.Linq;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;

namespace SolmeLix.Components.TrignoRf
{
    // The Avanti sensors CreateComponent builds; each starts in the first mode of its type.

    public class SensorTrignoAvanti : SensorTrignoRf
    {
        /// <summary>
        /// This get-only override can be assigned only in the constructor below. It keeps reporting
        /// the starting mode even after another mode is selected later.
        /// </summary>
        public override string DefaultMode { get; }
        /// <summary>
        /// The friendly name and the type constant are the only values that differ between the
        /// classes in this file. Both go straight to the base constructor.
        /// </summary>
        internal SensorTrignoAvanti(Guid id) : base(id, "Trigno Avanti Sensor", TrignoSensorType.STANDARD)
        {
            // This is set before a mode is chosen, so the sensor is already marked Available when
            // SelectSampleMode runs.
            State = SelectionState.Available;
            // Configuration is read only after base(...) has returned, so the base constructor
            // must already have supplied it. A null Configuration throws NullReferenceException,
            // and an empty SampleModes makes First throw, so the sensor is never built.
            DefaultMode = Configuration.SampleModes.First();
            // The stored default is passed rather than reading SampleModes again, so the mode
            // selected at construction is exactly the one DefaultMode reports.
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiSnapLead : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiSnapLead(Guid id) : base(id, "Trigno Avanti Snap Lead Sensor", TrignoSensorType.SNAP_LEAD)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiSpringContact : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiSpringContact(Guid id) : base(id, "Trigno Avanti Spring Contact Sensor", TrignoSensorType.SPRING_CONTACT)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiFSRAdapter : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiFSRAdapter(Guid id) : base(id, "Trigno Avanti FSR Adapter", TrignoSensorType.FSR)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiEKG : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiEKG(Guid id) : base(id, "Trigno Avanti EKG Sensor", TrignoSensorType.EKG)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiLoadCellAdapter : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiLoadCellAdapter(Guid id) : base(id, "Trigno Avanti Load Cell Adapter", TrignoSensorType.LOAD_CELL)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiGoniometer : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiGoniometer(Guid id) : base(id, "Trigno Avanti Goniometer", TrignoSensorType.GONIOMETER)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiMiniHead : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiMiniHead(Guid id) : base(id, "Trigno Avanti Mini Sensor", TrignoSensorType.MINI)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiAnalogInputAdapter : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiAnalogInputAdapter(Guid id) : base(id, "Trigno Avanti Analog Input Adapter", TrignoSensorType.ANALOG_INPUT)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiTriggerAdapter : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiTriggerAdapter(Guid id) : base(id, "Trigno Avanti Trigger Adapter", TrignoSensorType.TRIGGER)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// This class name has no Trigno prefix, unlike its neighbours. It is built the same way, with
    /// AVANTI_DOUBLE_MINI as its type.
    /// </summary>
    public class SensorAvantiDoubleMini : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorAvantiDoubleMini(Guid id) : base(id, "Trigno Avanti Double Mini Sensor", TrignoSensorType.AVANTI_DOUBLE_MINI)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    public class SensorTrignoAvantiDoubleSnap : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoAvantiDoubleSnap(Guid id) : base(id, "Trigno Avanti Double Snap Sensor", TrignoSensorType.AVANTI_DOUBLE_SNAP)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Bend is the one class here without Avanti in its name or display name. It still goes through
    /// the same three construction steps.
    /// </summary>
    public class SensorTrignoBend : SensorTrignoRf
    {
        public override string DefaultMode { get; }
        internal SensorTrignoBend(Guid id) : base(id, "Trigno Bend Sensor", TrignoSensorType.BEND)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }
}
