using System.Collections.Generic;
using System.Linq;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;

namespace SolmeLix.Configurations.Component
{
    /// <summary>
    /// The sample modes of one Trigno RF sensor type and the mode selected on it. The catalogue
    /// below holds the mode names the sensor classes select, attributes that the channel classes
    /// accept (samples per 13.5 ms frame, bits per sample, ranges) and, per mode, the packets per
    /// frame (the bandwidth, one of TrignoHwManager.TypeToBW) and the payload bytes per packet,
    /// which hold the bits LoadConfiguration lays out. Mode numbers follow RfSampleConfigurations
    /// where it names the layout; the others follow its last member.
    /// </summary>
    public class TrignoRfCompConfig : ComponentConfig
    {
        public enum RfDictionary
        {
            Mode,
            Num_Mux_Signals,
            Num_Mux_Signals_1,
            Num_Mux_Signals_2,
            Num_Mux_Signals_3,
            Sample_Rate,
            Sample_Rate_1,
            Sample_Rate_2,
            Sample_Rate_3,
            Sample_Rate_4,
            Sample_Rate_5,
            Sample_Rate_6,
            Sample_Rate_7,
            Sample_Size,
            Sample_Size_1,
            Sample_Size_2,
            Sample_Size_3,
            Sample_Size_Per_Axis_4,
            Sample_Size_Per_Axis_5,
            Sample_Size_Per_Axis_6,
            Range_4,
            Range_5,
            Op_Update_Rate,
            Op_Update_Rate_1,
            Op_Update_Rate_2,
            Op_Update_Rate_3,
            Element_Size_7
        }

        public enum RfSubmodeDictionary
        {
            R
        }

        /// <summary>
        /// The attributes of the selected mode; an attribute the mode does not name reads 0.
        /// </summary>
        public class RfAttributes
        {
            private readonly Dictionary<string, int> mValues = new Dictionary<string, int>();

            internal RfAttributes(string attributes)
            {
                foreach (var pair in attributes.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split('=');
                    mValues[parts[0]] = int.Parse(parts[1]);
                }
            }

            public int this[string key] => mValues.TryGetValue(key, out var value) ? value : 0;
            public int this[RfDictionary key] => this[key.ToString()];
            public int this[RfSubmodeDictionary key] => this[key.ToString()];
        }

        private const string LegacyFrame = "Sample_Rate=26 Sample_Size=16 Sample_Rate_4=2 Packets_per_Frame=1 Data_Size=60";
        private const string EmgAcc = "Num_Mux_Signals=1 Sample_Rate=26 Sample_Size=16 Sample_Rate_4=2 Sample_Size_Per_Axis_4=16 Range_4=2";

        private static readonly (int[] Types, int Mode, string Name, string Attributes)[] Catalogue =
        {
            (new[] { TrignoSensorType.SPRING_CONTACT_LEGACY, TrignoSensorType.SNAP_LEAD_LEGACY, TrignoSensorType.STANDARD_LEGACY, TrignoSensorType.FSR_LEGACY,
                TrignoSensorType.EKG_LEGACY, TrignoSensorType.LOAD_CELL_LEGACY, TrignoSensorType.GONIOMETER_LEGACY, TrignoSensorType.MINI_LEGACY,
                TrignoSensorType.ANALOG_INPUT_LEGACY, TrignoSensorType.DR_LEGACY, TrignoSensorType.TRIG_LEGACY },
                (int)RfSampleConfigurations.None, "Legacy (1926Hz)", LegacyFrame),
            (new[] { TrignoSensorType.STANDARD, TrignoSensorType.SNAP_LEAD, TrignoSensorType.SPRING_CONTACT, TrignoSensorType.MINI,
                TrignoSensorType.AVANTI_DOUBLE_MINI, TrignoSensorType.AVANTI_DOUBLE_SNAP },
                (int)RfSampleConfigurations.EMG_ACC_2G, "EMG (1926Hz), ACC 2g (148Hz)", EmgAcc + " Packets_per_Frame=1 Data_Size=64"),
            (new[] { TrignoSensorType.EKG },
                (int)RfSampleConfigurations.EMG_ACC_2G, "EKG (1926Hz), ACC 2g (148Hz)", EmgAcc + " Packets_per_Frame=1 Data_Size=64"),
            (new[] { TrignoSensorType.LEGACY_IM, TrignoSensorType.STANDARD, TrignoSensorType.SNAP_LEAD, TrignoSensorType.SPRING_CONTACT, TrignoSensorType.MINI,
                TrignoSensorType.AVANTI_DOUBLE_MINI, TrignoSensorType.AVANTI_DOUBLE_SNAP },
                (int)RfSampleConfigurations.EMG_IM_2G_250DPS, "EMG (1926Hz), ACC 2g, GYRO 250dps (148Hz)",
                EmgAcc + " Sample_Rate_5=2 Sample_Size_Per_Axis_5=16 Range_5=250 Packets_per_Frame=1 Data_Size=76"),
            (new[] { TrignoSensorType.QUATTRO, TrignoSensorType.GALILEO },
                (int)RfSampleConfigurations.MULTIPLEX_4CH_4SIG, "EMG raw x4 (2222Hz), +/-5.5mV, 20-450Hz",
                "Num_Mux_Signals=4 Sample_Rate=30 Sample_Size=16 Packets_per_Frame=4 Data_Size=60"),
            (new[] { TrignoSensorType.TEMPERATURE, TrignoSensorType.FSR, TrignoSensorType.LOAD_CELL, TrignoSensorType.GONIOMETER,
                TrignoSensorType.ANALOG_INPUT, TrignoSensorType.TRIGGER, TrignoSensorType.LONG_RANGE, TrignoSensorType.BEND },
                47, "Analog (1926Hz)", "Num_Mux_Signals=1 Sample_Rate=26 Sample_Size=16 Packets_per_Frame=1 Data_Size=52"),
            (new[] { TrignoSensorType.GALILEO },
                48, "EMG raw x4 (519Hz), +/-22mv, 20-450Hz", "Num_Mux_Signals=4 Sample_Rate=7 Sample_Size=16 R=1 Packets_per_Frame=1 Data_Size=56"),
            // 14 samples a frame (1037 Hz) is the nearest whole count to the 1000 Hz the name gives.
            (new[] { TrignoSensorType.MAIZE },
                49, "16ch|1000Hz|17bit|DEC|RLDMID|20-450|SINC|G=6|", "Num_Mux_Signals=16 Sample_Rate=14 Sample_Size=17 Packets_per_Frame=8 Data_Size=60"),
        };

        public TrignoRfCompConfig(int type) : base(ConfigType.TrignoRf)
        {
            SensorType = type;
            var modes = Catalogue.Where(m => m.Types.Contains(type)).ToArray();
            SampleModes = modes.Select(m => m.Name).ToArray();
            AvailableSampleModes = modes.ToDictionary(m => m.Name, m => m.Mode);
        }

        public int SensorType { get; }
        public string[] SampleModes { get; }
        public Dictionary<string, int> AvailableSampleModes { get; }

        /// <summary>
        /// -1 until a mode is selected.
        /// </summary>
        public int SampleMode { get; private set; } = -1;
        public string ModeString { get; private set; } = "";
        public RfAttributes Attributes { get; private set; } = new RfAttributes("");

        /// <summary>
        /// Slots the sensor takes, one per packet of its frame.
        /// </summary>
        public int Bandwidth => Attributes["Packets_per_Frame"];

        public bool AnalogPowerControl { get; set; }
        public bool DigitalOutput0 { get; set; }
        public bool DigitalOutput1 { get; set; }
        public bool DigitalOutput2 { get; set; }

        /// <summary>
        /// Makes the mode with this number current; false when the sensor type has no such mode.
        /// </summary>
        internal bool SelectMode(int mode)
        {
            var entry = Catalogue.FirstOrDefault(m => m.Types.Contains(SensorType) && m.Mode == mode);
            if (entry.Name == null)
                return false;

            SampleMode = mode;
            ModeString = entry.Name;
            Attributes = new RfAttributes(entry.Attributes);
            return true;
        }
    }
}
