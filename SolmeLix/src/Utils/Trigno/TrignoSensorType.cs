namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// Type codes a Trigno RF sensor reports (SENSOR_INFORMATION byte 9, SENSOR_PAIRED_RESPONSE
    /// byte 6). The legacy codes are the ones the legacy sensor classes pass to their base; the
    /// Avanti codes run from 14 in the order of TrignoHwManager.TypeToBW, which the channel
    /// classes confirm (15 temperature, 20 FSR, 22 load cell, 23 goniometer, 25 analog input, 30
    /// long range). FLEXI and AIM have no radio slots.
    /// </summary>
    public static class TrignoSensorType
    {
        public const int BAR_LEGACY = 0;
        public const int SPRING_CONTACT_LEGACY = 1;
        public const int SNAP_LEAD_LEGACY = 2;
        public const int STANDARD_LEGACY = 3;
        public const int FSR_LEGACY = 4;
        public const int EKG_LEGACY = 5;
        public const int LOAD_CELL_LEGACY = 6;
        public const int GONIOMETER_LEGACY = 7;
        public const int MINI_LEGACY = 9;
        public const int ANALOG_INPUT_LEGACY = 10;
        public const int LEGACY_IM = 11;
        public const int DR_LEGACY = 12;
        public const int TRIG_LEGACY = 13;
        public const int STANDARD = 14;
        public const int TEMPERATURE = 15;
        public const int QUATTRO = 16;
        public const int GALILEO = 17;
        public const int SNAP_LEAD = 18;
        public const int SPRING_CONTACT = 19;
        public const int FSR = 20;
        public const int EKG = 21;
        public const int LOAD_CELL = 22;
        public const int GONIOMETER = 23;
        public const int MINI = 24;
        public const int ANALOG_INPUT = 25;
        public const int TRIGGER = 26;
        public const int AVANTI_DOUBLE_MINI = 27;
        public const int AVANTI_DOUBLE_SNAP = 28;
        public const int MAIZE = 29;
        public const int LONG_RANGE = 30;
        public const int BEND = 31;
        public const int FLEXI = 32;
        public const int AIM = 33;
    }
}
