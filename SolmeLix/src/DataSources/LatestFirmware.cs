namespace SolmeLix.DataSources
{
    public static class LatestFirmware
    {
        /// <summary>
        /// Both strings are "major-minor" hex pairs split by '|', spaces ignored. The loop runs
        /// over latest's entries, so test needs at least as many, and every entry needs a '-' and
        /// valid hex.
        /// </summary>
        public static bool CheckFirmware(string latest, string test)
        {
            //latest is firmware pulled from firestore
            //test is firmware pulled from sensor
            test = test.Replace(" ", "");  // remove whitespace
            string[] testReturnData = test.Split('|');
            //record version numbers for each subtype sensor
            latest = latest.Replace(" ", ""); // remove whitespace
            string[] latestData = latest.Split('|');
            //compare version numbers as hex values
            for (int i = 0; i < latestData.Length; i++)
            {
                //test parsing
                string[] latestFormat = testReturnData[i].Split('-');
                int testValueX = int.Parse(latestFormat[0], System.Globalization.NumberStyles.HexNumber);
                int testValueY = int.Parse(latestFormat[1], System.Globalization.NumberStyles.HexNumber);
                //latest parsing
                string[] testFormat = latestData[i].Split('-');
                int latestValueX = int.Parse(testFormat[0], System.Globalization.NumberStyles.HexNumber);
                int latestValueY = int.Parse(testFormat[1], System.Globalization.NumberStyles.HexNumber);
                // Major part must match exactly and minor part must be at least the latest;
                // "29-19" passes against "29-18" but fails against "2A-19" or "29-1A".
                if (testValueX != latestValueX || testValueY < latestValueY)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool CheckAnalogOutCompatible(string test)
        {

            test = test.Replace(" ", "");
            string[] testReturnData = test.Split('|');
            string[] testFormat = testReturnData[4].Split('-'); // index 4 is the analog output port
            int testValueX = int.Parse(testFormat[0], System.Globalization.NumberStyles.HexNumber);
            int testValueY = int.Parse(testFormat[1], System.Globalization.NumberStyles.HexNumber);
            // A port reading "00-00" means no analog output; "0-0" also parses to zero.
            if (testValueX == 0 && testValueY == 0)
            {
                return false;
            }
            return true;
        }

        public static string LegacyIM = "25-66";
        public static string Legacy = "30-18";
        public static string Avanti = "40-44";
        /// <summary>
        /// Entry order must match the order in the sensor's reported string.
        /// </summary>
        public static string Base = "29-19 | 15-06 | 08-06 | 20-08"; //emg | force | gyro | accel
        public static string Centro = "06-00-00 | 04-00 "; //centro:emg | legacy:emg to imu(blue)
        public static string Maize = "60-29"; //fw version for maize legacy Imu sersor(blue)
    }
}
