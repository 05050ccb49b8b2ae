/*
 * Turns frames from the sensor types in ANT_DEVICE_TYPE into channel samples. The constructor
 * casts the type byte, names the sensor and calls LoadConfiguration, which builds the channel
 * list. ParseFrames later fills that list by fixed index, so the two must agree on channel order
 * for each type. ParseFrames reads each frame's payload, ignores pages 0x50 and 0x51, sends 0x52
 * to ParseBatteryFrame and decodes the rest per device type. The power and wheel/crank types keep
 * the previous frame's counters in InternalFields, so each sample comes from the change between
 * two frames. Most frames end by reporting their start time through AddTimeOffsets.
 */
using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Components;
using SolmeLix.Frames;
using SolmeLix.Utils;

namespace SolmeLix.Components.TrignoLink
{
    public class SensorTrignoLinkANT : SensorTrignoLink
    {
        /// <summary>
        /// The constructor casts its type byte to this enum. A byte with no member here still
        /// casts, gets the "Link Sensor" name and gets no channels.
        /// </summary>
        public enum ANT_DEVICE_TYPE
        {
            BIKE_POWER              = 0x0B,
            MOXY                    = 0x1F,
            HEART_RATE_STRAP        = 0x78,
            SPEED_AND_CADENCE_SENSOR= 0x79,
            CADENCE_SENSOR          = 0x7A,
            SPEED_SENSOR            = 0x7B
        };

        public ANT_DEVICE_TYPE DeviceType;

        /// <summary>
        /// Evaluates to 6, the number of members of ANT_DEVICE_TYPE.
        /// </summary>
        public static int NUM_ANT_DEVICES = Enum.GetValues(typeof(ANT_DEVICE_TYPE)).Length;

        public uint SensorNumber;
        public byte RSSI;

        public SensorTrignoLinkANT(Guid id, byte type, uint sensorNumber, int deviceIndex, byte rssi) : base(id, type, deviceIndex)
        {
            DeviceType = (ANT_DEVICE_TYPE)type;
            SensorNumber = sensorNumber;
            RSSI = rssi;
            FriendlyName = GetDeviceName();
            InternalName = FriendlyName;
            // This runs last because LoadConfiguration switches on DeviceType and reads
            // UserDefinedFields, so DeviceType has to be set first.
            LoadConfiguration();
        }

        private string GetDeviceName()
        {
            switch (DeviceType)
            {
                case ANT_DEVICE_TYPE.MOXY:
                    return "Moxy";
                case ANT_DEVICE_TYPE.HEART_RATE_STRAP:
                    return "HR Strap";
                case ANT_DEVICE_TYPE.CADENCE_SENSOR:
                    return "Cadence Sensor";
                case ANT_DEVICE_TYPE.SPEED_SENSOR:
                    return "Speed Sensor";
                case ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                    return "Speed and Cadence";
                case ANT_DEVICE_TYPE.BIKE_POWER:
                    return "Bike Ergometer";
            }

            return "Link Sensor"; 
        }

        /// <summary>
        /// Rebuilds Chans for the device type and clears InternalFields. Any stored counters are
        /// dropped, so the next power or speed frame is treated as the first one. ParseFrames
        /// writes Chans[0..3] for power as cadence, angular velocity, torque and power, and
        /// Chans[0..1] as SmO2 then THb, so the order here matters.
        /// </summary>
        internal override void LoadConfiguration()
        {
            Chans = new List<Channel>();
            InternalFields.Clear();

            switch (DeviceType)
            {
                case ANT_DEVICE_TYPE.BIKE_POWER:
                    Chans.Add(new ChannelLink(ChannelTypes.AverageCadence, Units.RPM, "Cadence", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.AverageAngularVelocity, Units.RADIANS_S, "Angular Velocity", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.AverageTorque, Units.Nm, "Torque", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.AveragePower, Units.WATTS, "Power", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                case ANT_DEVICE_TYPE.MOXY:
                    Chans.Add(new ChannelLink(ChannelTypes.SaturatedHemoglobinPercentage, Units.Percentage, "SmO2", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    Chans.Add(new ChannelLink(ChannelTypes.TotalHemoglobinConcentration, Units.g_dl, "THb", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                case ANT_DEVICE_TYPE.HEART_RATE_STRAP:
                    Chans.Add(new ChannelLink(ChannelTypes.HeartRate, Units.BPM, "Heart Rate", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    break;
                case ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                case ANT_DEVICE_TYPE.SPEED_SENSOR:
                case ANT_DEVICE_TYPE.CADENCE_SENSOR:
                    // The Circumference key picks the layout: without it Chans[0] is the
                    // revolution count, and with it Chans[0] is speed and Chans[1] is distance.
                    // ParseFrames tests the same key, so its writes line up with these channels
                    // only while the key is unchanged since this ran.
                    if (!UserDefinedFields.ContainsKey("Circumference"))
                    {
                        Chans.Add(new ChannelLink(ChannelTypes.Count, Units.Revolutions, "Revolution Count", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    }
                    else
                    {
                        Chans.Add(new ChannelLink(ChannelTypes.Speed, Units.METERS_SECOND, "Speed", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                        Chans.Add(new ChannelLink(ChannelTypes.Distance, Units.METERS, "Distance", dataOut: true, scaleFactor: -1, deltaX: 1, timing: ChannelTiming.Variable));
                    }
                    break;
            }
        }

        internal override void ParseFrames(FwFrame f)
        {
            // Payload byte 0 is the page number that decides how the remaining bytes are read;
            // every index below is into this array.
            byte[] data = (f as TrignoFrame).GetFrameData();

            double speed = 0;
            double distance = 0;
            double torque = 0;

            switch (DeviceType)
            {
                case ANT_DEVICE_TYPE.BIKE_POWER:
                    if (data[0] == 0x50 || data[0] == 0x51) //0x50/0x51 are unused
                    {
                        break;
                    }

                    if (data[0] == 0x52) //Battery Level packet
                    {
                        ParseBatteryFrame(data);
                        break;
                    }

                    if (data[0] == 0x12) //Cycle Power packet
                    {
                        int updateEventCount = data[1];                                     //LSB of the power sensor measurement event counter
                        int crankTicks = data[2];                                           //Ticks since last crank constant marker
                        int instantaneousCadenceInRevolutionsPerMinute = data[3];           //Instantaneous cadence measured in full crank revolutions per minute
                        int crankPeriod = (data[5] << 8);                                   //Total system time accumulated in 1/2048 seconds between the last two successive valid crank constant events (MSB)
                        crankPeriod += data[4];                                             //Total system time accumulated in 1/2048 seconds between the last two successive valid crank constant events (LSB)     
                        int accumulatedTorqueInSourceUnits = (data[7] << 8);                //Accumulated torque measured over every complete crank rotation (MSB)
                        accumulatedTorqueInSourceUnits += data[6];                          //Accumulated torque measured over every complete crank rotation (LSB) 

                        // No sample comes from the first power page. The deltas need values stored
                        // by an earlier frame, so this frame only fills InternalFields below.
                        if (InternalFields.ContainsKey("updateEventCount") &&
                            InternalFields.ContainsKey("crankTicks") &&
                            InternalFields.ContainsKey("instantaneousCadence") &&
                            InternalFields.ContainsKey("accumulatedTorque"))
                        {
                            // Each value is a change since the previous page, divided by the
                            // change in event count or crank time. For example, 2 new events, a
                            // crank period up by 2048 (one second) and accumulated torque up by
                            // 1280 give torque 1280 / (32 * 2) = 20, cadence 60 * 2 / 1 = 120,
                            // angular velocity 2π * 2 / 1 ≈ 12.57 and power ≈ 251.3.
                            torque = (accumulatedTorqueInSourceUnits - (int)InternalFields["accumulatedTorque"]) / (32.0 * (updateEventCount - (int)InternalFields["updateEventCount"]));
                            double averageCadence = (60.0 * (updateEventCount - (int)InternalFields["updateEventCount"])) / ((crankPeriod - (int)InternalFields["crankPeriod"]) / 2048.0);
                            double angularVelocity = (2.0 * Math.PI * (updateEventCount - (int)InternalFields["updateEventCount"])) / ((crankPeriod - (int)InternalFields["crankPeriod"]) / 2048.0);
                            
                            // Samples go out only when the 8-bit event counter has advanced and
                            // all three values are positive. When the counter reads lower than the
                            // stored one, as when it wraps from 255 to 0, neither branch runs and
                            // only the stored fields are refreshed.
                            if (updateEventCount > (int)InternalFields["updateEventCount"])
                            {
                                if (averageCadence > 0 && angularVelocity > 0 && torque > 0)
                                {
                                    InternalFields["idleCount"] = 0;
                                    Chans[0].AddSample(averageCadence);
                                    Chans[1].AddSample(angularVelocity);
                                    Chans[2].AddSample(torque);
                                    Chans[3].AddSample(angularVelocity * torque);
                                }
                            }
                            else if (updateEventCount == (int)InternalFields["updateEventCount"])
                            {
                                // idleCount starts at 0 on the first unchanged page and counts the
                                // unchanged pages after it, and a valid sample resets it to 0.
                                // Once it exceeds 5, every further unchanged page adds a zero to
                                // all four channels, so readings drop to zero after the sensor
                                // stops updating.
                                if (!InternalFields.ContainsKey("idleCount"))
                                {
                                    InternalFields.Add("idleCount", 0);
                                }
                                else
                                {
                                    InternalFields["idleCount"] = (int)InternalFields["idleCount"] + 1;
                                }

                                //After several frames without an update, start reporting 0's
                                if ((int)InternalFields["idleCount"] > 5)
                                {
                                    Chans[0].AddSample(0);
                                    Chans[1].AddSample(0);
                                    Chans[2].AddSample(0);
                                    Chans[3].AddSample(0);
                                }
                            }
                        }

                        //store fields
                        if (!InternalFields.ContainsKey("updateEventCount")) InternalFields.Add("updateEventCount", updateEventCount);
                        else InternalFields["updateEventCount"] = updateEventCount;
                        // These stores run for every 0x12 page, including the first one and pages
                        // that emitted nothing, so the next page always measures its deltas
                        // against this one.
                        if (!InternalFields.ContainsKey("crankTicks")) InternalFields.Add("crankTicks", crankTicks);
                        else InternalFields["crankTicks"] = crankTicks;
                        if (!InternalFields.ContainsKey("instantaneousCadence")) InternalFields.Add("instantaneousCadence", instantaneousCadenceInRevolutionsPerMinute);
                        else InternalFields["instantaneousCadence"] = instantaneousCadenceInRevolutionsPerMinute;
                        if (!InternalFields.ContainsKey("crankPeriod")) InternalFields.Add("crankPeriod", crankPeriod);
                        else InternalFields["crankPeriod"] = crankPeriod;
                        if (!InternalFields.ContainsKey("accumulatedTorque")) InternalFields.Add("accumulatedTorque", accumulatedTorqueInSourceUnits);
                        else InternalFields["accumulatedTorque"] = accumulatedTorqueInSourceUnits;
                    }

                    break;
                case ANT_DEVICE_TYPE.MOXY:
                    if (data[0] == 0x50 || data[0] == 0x51) //0x50/0x51 are unused
                    {
                        break;
                    }

                    if (data[0] == 0x52) //Battery Level packet
                    {
                        ParseBatteryFrame(data);
                        break;
                    }


                    // THb is 12 bits: the low nibble of byte 5 sits above byte 4. Values of 4094
                    // and up count as no reading, and the frame is dropped with return, which also
                    // skips AddTimeOffsets.
                    int resultTHb = ((data[5] & 0x0F) << 8);
                    resultTHb += data[4];
                    if (resultTHb >= 4094) //4095 is default value
                    {
                        return;
                    }
                    // SmO2 is 10 bits: byte 7 gives the high eight bits and the top two bits of
                    // byte 6 give the low two. For example, byte 7 = 150 and byte 6 = 0x40 give
                    // 600 + 1 = 601, which is sent as 60.1 percent.
                    int resultSmO2 = data[7] << 2;
                    resultSmO2 += ((data[6] & 0xC0) >> 6);
                    if (resultSmO2 >= 1022) //1023 is default value
                    {
                        return;
                    }

                    // Raw SmO2 is scaled by 0.1 into percent, and raw THb by 0.01 for the g/dl
                    // channel.
                    Chans[0].AddSample(((double)resultSmO2 * 0.1));
                    Chans[1].AddSample(((double)resultTHb * 0.01));

                    break;

                case ANT_DEVICE_TYPE.HEART_RATE_STRAP:
                    if (data[0] == 0x50 || data[0] == 0x51) //0x50/0x51 are unused
                    {
                        break;
                    }

                    if (data[0] == 0x52) //Battery Level packet
                    {
                        ParseBatteryFrame(data);
                        break;
                    }

                    // On every other page only byte 7 is read, as the heart rate, giving one
                    // sample per frame.
                    int hr = data[7];
                    Chans[0].AddSample(hr);
                    break;

                case ANT_DEVICE_TYPE.SPEED_AND_CADENCE_SENSOR:
                case ANT_DEVICE_TYPE.CADENCE_SENSOR:
                case ANT_DEVICE_TYPE.SPEED_SENSOR:

                    if (data[0] == 0x50 || data[0] == 0x51) //0x50/0x51 are unused
                    {
                        break;
                    }

                    if (data[0] == 0x52) //Battery Level packet
                    {
                        ParseBatteryFrame(data);
                        break;
                    }

                    // The event time and the revolution count are both 16-bit little-endian
                    // values, so each wraps after 65535.
                    double measTime = data[5] << 8;
                    measTime += data[4];
                    int revCount = data[7] << 8;
                    revCount += data[6];

                    // The first data frame only records the starting count and time; no sample is
                    // emitted until the second one.
                    if (!InternalFields.ContainsKey("initialRevolutions"))
                    {
                        InternalFields.Add("initialRevolutions", revCount);
                        InternalFields.Add("revCount", revCount);
                        InternalFields.Add("measTime", measTime);
                        InternalFields.Add("revolutionRolloverCount", 0);
                    }
                    else
                    {
                        // revDelta is the change since the last frame, kept positive across a
                        // wrap. For example, a stored 65534 and a new 2 give -65532 + 65536 = 4,
                        // and the rollover count goes up by one.
                        int revDelta = revCount - (int)InternalFields["revCount"];
                        //check for rollover events
                        if (revCount < (int)InternalFields["revCount"])
                        {
                            //revolution count has rolled over
                            InternalFields["revolutionRolloverCount"] = (int)InternalFields["revolutionRolloverCount"] + 1;
                            revDelta += 65536;
                        }

                        // revs is the total since the first frame. With an initial 65530, one
                        // rollover and a new count of 2, it is 65536 + (2 - 65530) = 8.
                        int revs = (int)InternalFields["revolutionRolloverCount"] * 65536 + (revCount - (int)InternalFields["initialRevolutions"]);

                        // Time is unwrapped the same way but without a rollover counter, because
                        // only the per-frame delta is used.
                        double timeDelta = measTime - (double)InternalFields["measTime"];
                        if (measTime < (double)InternalFields["measTime"])
                        {
                            //time has rolled over
                            timeDelta += 65536;
                        }

                        // The stored Circumference is unboxed as a double, so it has to have been
                        // stored as a double, not an int.
                        if (UserDefinedFields.ContainsKey("Circumference"))
                        {
                            // Speed is skipped when no time has passed, which avoids dividing by
                            // zero, but distance is still emitted. With circumference 2.1,
                            // revDelta 4 and timeDelta 2048, speed is 2.1 * 1024 * 4 / 2048 = 4.2,
                            // and distance for revs 8 is 16.8.
                            if (timeDelta > 0)
                            {
                                speed = ((double)UserDefinedFields["Circumference"] * 1024.0 * revDelta) / timeDelta;
                                Chans[0].AddSample(speed);
                            }

                            distance = (double)UserDefinedFields["Circumference"] * revs;
                            Chans[1].AddSample(distance);
                        }
                        else
                        {
                            Chans[0].AddSample(revs);
                        }
                        
                        // The last count and time are stored only on frames after the first,
                        // keeping the baseline for the next delta.
                        InternalFields["revCount"] = revCount;
                        InternalFields["measTime"] = measTime;
                    }

                    break;
            }

            // This runs after every frame that gets here, including ignored pages and battery
            // pages. The SmO2/THb early returns skip it.
            AddTimeOffsets((f as TrignoFrame).StartTime);
        }

        internal virtual void ParseBatteryFrame(byte[] buffer)
        {
            // Battery status is bits 4 to 6 of byte 7, so 0x30 gives 3. Only 1 through 5 are
            // mapped to AntBatteryStatus; any other value leaves the previous status in place.
            int tempBatteryStatus = ((buffer[7] & 0x70) >> 4);
            if (tempBatteryStatus > 0 && tempBatteryStatus < 6)
            {
                (InternalProperties as TrignoLinkProperties).mBatteryStatus = (TrignoLinkProperties.AntBatteryStatus)tempBatteryStatus;
            }
        }
    }
}
