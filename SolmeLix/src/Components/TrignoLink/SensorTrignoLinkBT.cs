/*
 * Turns frames from the device types in BT_DEVICE_TYPE into channel samples. The constructor casts
 * the type byte, names the sensor and calls LoadConfiguration. That call creates the channels
 * which ParseFrames fills by index, so both must agree on order for each type. ParseFrames keeps
 * no state between frames: revolution counts are passed on as raw cumulative values, and only
 * temperature and hydration values are scaled. Every frame ends with AddTimeOffsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Components;
using SolmeLix.Frames;
using SolmeLix.Utils;
using SolmeLix.Utils.TrignoLink;

namespace SolmeLix.Components.TrignoLink
{
    public class SensorTrignoLinkBT : SensorTrignoLink
    {
        //IMPORTANT: This needs to match the values from the firmware to identify the sensor  
        public enum BT_DEVICE_TYPE
        {
            MOXY = 1,
            DYNAMOMETER = 2,
            PORTABLE_WORKOUT_SENSOR = 3,
            VO2_MASK = 4,
            HEART_RATE_STRAP = 5,
            CADENCE_SENSOR = 6,
            SPEED_SENSOR = 7,
            SPEED_AND_CADENCE_SENSOR = 8,
            INSOLE_SENSOR_UNUSED = 9,
            INSOLE_LEFT_SENSOR = 10,
            INSOLE_RIGHT_SENSOR = 11,
            AVANTI = 12,
            CORE_BODY_TEMPERATURE = 13,
            NIX_HYDRATION = 14,
            RING = 15,
        };

        //Enum for which kind of BT device we have
        public BT_DEVICE_TYPE DeviceType;

        //MAC address of the device
        public ulong MACAddress;

        //RSSI value of the specific sensor
        public byte RSSI;

        public SensorTrignoLinkBT(Guid id, byte type, ulong MAC_Address, int deviceIndex, byte rssi) : base(id, type, deviceIndex)
        {
            DeviceType = (BT_DEVICE_TYPE)type;
            MACAddress = MAC_Address;
            RSSI = rssi;
            FriendlyName = GetDeviceName();
            InternalName = FriendlyName;
            // The call is virtual, so a subclass override runs here before the subclass
            // constructor has set its own fields.
            LoadConfiguration();
        }

        /// <summary>
        /// Types without a case, such as RING and INSOLE_SENSOR_UNUSED, and any byte outside the
        /// enum, fall back to "Link Sensor".
        /// </summary>
        private string GetDeviceName()
        {
            switch (DeviceType)
            {
                case BT_DEVICE_TYPE.MOXY:
                    return "Moxy";
                case BT_DEVICE_TYPE.DYNAMOMETER:
                    return "Hand Dynamometer";
                case BT_DEVICE_TYPE.PORTABLE_WORKOUT_SENSOR:
                    return "Portable Workout Sensor";
                case BT_DEVICE_TYPE.HEART_RATE_STRAP:
                    return "HR Strap";
                case BT_DEVICE_TYPE.CADENCE_SENSOR:
                    return "Cadence Sensor";
                case BT_DEVICE_TYPE.SPEED_SENSOR:
                    return "Speed Sensor";
                case BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                    return "Speed and Cadence";
                case BT_DEVICE_TYPE.VO2_MASK:
                    return "VO2 Master";
                case BT_DEVICE_TYPE.AVANTI:
                    return "Avanti";
                case BT_DEVICE_TYPE.INSOLE_LEFT_SENSOR:
                    return "Moticon Insole (Left)";
                case BT_DEVICE_TYPE.INSOLE_RIGHT_SENSOR:
                    return "Moticon Insole (Right)";
                case BT_DEVICE_TYPE.CORE_BODY_TEMPERATURE:
                    return "Core Body Temperature";
                case BT_DEVICE_TYPE.NIX_HYDRATION:
                    return "NIX Hydration";
            }

            return "Link Sensor";
        }

        /// <summary>
        /// Types without a case here get an empty channel list. ParseFrames has no case for those
        /// types either, so their frames only record time offsets.
        /// </summary>
        internal override void LoadConfiguration()
        {
            //Set up local things
            Chans = new List<Channel>();

            switch (DeviceType)
            {
                case BT_DEVICE_TYPE.DYNAMOMETER:
                    Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.Kilograms, "Force", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                case BT_DEVICE_TYPE.HEART_RATE_STRAP:
                    Chans.Add(new ChannelLink(ChannelTypes.HeartRate, Units.BPM, "Heart Rate", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                case BT_DEVICE_TYPE.CADENCE_SENSOR:
                    Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Cumulative Crank Revolutions", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                case BT_DEVICE_TYPE.SPEED_SENSOR:
                    Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Cumulative Wheel Revolutions", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                // Wheel revolutions go to Chans[0] and crank revolutions to Chans[1], the order
                // ParseFrames uses for the 0x03 flag.
                case BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                    Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Cumulative Wheel Revolutions", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Cumulative Crank Revolutions", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                case BT_DEVICE_TYPE.CORE_BODY_TEMPERATURE:
                    Chans.Add(new ChannelLink(ChannelTypes.Temperature, Units.Celsius, "Core Body Temperature", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.Temperature, Units.Celsius, "Skin Temperature", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                case BT_DEVICE_TYPE.NIX_HYDRATION:
                    Chans.Add(new ChannelLink(ChannelTypes.FluidLoss, Units.Ounces, "Fluid Loss", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.ElectrolyteLoss, Units.Milligrams, "Electrolyte Loss", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
            }
        }

        internal override void ParseFrames(FwFrame f)
        {
            //Get the data and parse it into our channels
            byte[] data = (f as TrignoFrame).GetFrameData();

            int idata = 0;
            int speedData = 0;
            int cadenceData = 0;

            switch (DeviceType)
            {
                case BT_DEVICE_TYPE.DYNAMOMETER:
                    float fdata = 0.0f;
                    // The payload is text. Its fields are comma separated, and the first one names
                    // the kind of value. Only the digits and dots of the second field are kept
                    // before parsing, so signs, units and spaces are dropped.
                    string[] splitStr = System.Text.Encoding.Default.GetString(data).Split(',');
                    if (splitStr[0].ToLowerInvariant().Contains("val 0")) {
                        // For "val 0" the number is multiplied by 0.45359237 and rounded to two
                        // places; for example, "62.5" gives 28.3495… and then 28.35.
                        fdata = (float)Math.Round(double.Parse(new String(splitStr[1].Where(x => Char.IsDigit(x) || x == '.').ToArray()), System.Globalization.CultureInfo.InvariantCulture) * 0.45359237, 2);
                        Chans[0].AddSample(fdata);
                    } else if (splitStr[0].ToLowerInvariant().Contains("val 1")) {
                        // For "val 1" the parsed value is added unchanged apart from rounding to
                        // two places. Any other first field adds nothing.
                        float mflt = float.Parse(new String(splitStr[1].Where(x => Char.IsDigit(x) || x == '.').ToArray()), System.Globalization.CultureInfo.InvariantCulture);
                        Chans[0].AddSample((float)Math.Round(mflt, 2));
                    }                    
                    break;

                case BT_DEVICE_TYPE.HEART_RATE_STRAP:
                    // The heart rate is the single byte at index 1.
                    Chans[0].AddSample(data[1]);
                    break;

                case BT_DEVICE_TYPE.SPEED_SENSOR:
                    //if wheel revolution data is present
                    if (data[0] == 0x01)
                    {
                        // Byte 0 is a flag. With 0x01, bytes 1 to 4 form the cumulative wheel
                        // count, least significant byte first, and the raw count is sent with no
                        // delta or rollover handling.
                        speedData = (data[4] << 24); //MSB to LSB
                        speedData += (data[3] << 16);
                        speedData += (data[2] << 8);
                        speedData += (data[1]);
                        Chans[0].AddSample(speedData);
                    }
                    break;

                case BT_DEVICE_TYPE.CADENCE_SENSOR:
                    //if crank revolution data is present
                    if (data[0] == 0x02)
                    {
                        // With flag 0x02, the crank count is the 16-bit value in bytes 1 and 2.
                        cadenceData = (data[2] << 8); //MSB to LSB
                        cadenceData += (data[1]);
                        Chans[0].AddSample(cadenceData);
                    }
                    break;

                case BT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                    //if wheel and crank revolution data is present
                    if (data[0] == 0x03)
                    {
                        // With flag 0x03, the wheel count again comes from bytes 1 to 4, while the
                        // crank count is read from bytes 7 and 8; bytes 5 and 6 are not read here.
                        // Any other flag value adds nothing.
                        speedData = (data[4] << 24); //MSB to LSB
                        speedData += (data[3] << 16);
                        speedData += (data[2] << 8);
                        speedData += (data[1]);
                        Chans[0].AddSample(speedData);

                        cadenceData = (data[8] << 8); //MSB to LSB
                        cadenceData += (data[7]);
                        Chans[1].AddSample(cadenceData);
                    }
                    break;
                case BT_DEVICE_TYPE.CORE_BODY_TEMPERATURE:
                    // These are two 16-bit little-endian values: bytes 1-2 hold core temperature
                    // and bytes 3-4 hold skin temperature. cadenceData holds the second one, and
                    // both start at 0, so += builds each value.
                    idata += data[2] << 8;//MSB
                    idata += data[1];//LSB
                    // The raw value is in hundredths; for example 3712 becomes 37.12.
                    Chans[0].AddSample(idata / 100.0); //temperature data in Celsius

                    cadenceData += data[4] << 8;//MSB
                    cadenceData += data[3];//LSB
                    Chans[1].AddSample(cadenceData / 100.0); //temperature data in Celsius
                    break;
                case BT_DEVICE_TYPE.NIX_HYDRATION:
                    // The layout is the same: bytes 1-2 hold fluid loss and bytes 3-4 hold
                    // electrolyte loss.
                    idata += data[2] << 8;//MSB
                    idata += data[1];//LSB
                    // Raw values here are in hundredths as well.
                    Chans[0].AddSample(idata / 100.0); //fluid loss

                    cadenceData += data[4] << 8;//MSB
                    cadenceData += data[3];//LSB
                    Chans[1].AddSample(cadenceData / 100.0); //electrolyte loss

                    break;
            }

            // This runs for every frame, including ones whose flag or text matched no branch.
            AddTimeOffsets((f as TrignoFrame).StartTime);
        }
    }
}
