using SolmeLix.Channels;
using SolmeLix.Components;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Components.TrignoRf;
using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using SolmeLix.Pipelines;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aero.TrignoComms
{
    /// <summary>
    /// This class is used to get the elements of the List of sensor's
    /// </summary>
    public class SensorList
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SensorList"/> class.
        /// Operates on the most recently created pipeline.
        /// </summary>
        public SensorList()
        {
            // Captures the last pipeline id at construction time. Pipelines created later are not
            // seen by this instance, and an empty PipelineIds list throws here.
            int pipelineIndex = PipelineController.Instance.PipelineIds.Count - 1;
            Pipeline = PipelineController.Instance.PipelineIds[pipelineIndex];
        }

        /// <summary>
        /// Kept only for existing callers. The argument is ignored because sensors are now read
        /// from the pipeline.
        /// </summary>
        [Obsolete]
        public void AddSensor(Dictionary<string, SensorTrignoRf> sensorList)
        {
            Console.WriteLine("Aero Warning: SensorList.AddSensor(Dictionary<string, SensorTrignoRf> sensorList) is " +
                      "deprecated. Functionality is now automated");
        }

        /// <summary>
        /// This methods returns a list of Strings of the elements of the list
        /// </summary>
        /// <returns>String[], where each element represent a text version of the sensor list</returns>
        public string[] getKeys()
        {
            return getValues().Select(x => GetName(x)).ToArray();
        }

        /// <summary>
        /// This methods returns a list of Sensors which contains the sensors in the list
        /// </summary>
        /// <returns>SensoR[], where each element represent a sensor in the sensorList</returns>
        public SensorTrignoRf[] getValues()
        {
            List<SensorTrignoRf> sensors = new List<SensorTrignoRf>();
            if (Pipeline.GetDataSourceTypes().Contains(SourceType.TRIGNO_RF))
            {
                sensors.AddRange(Pipeline.TrignoRfManager.Components);
            }
            // The warning is printed only while useLinkFlag is true and is then cleared. The field
            // starts false and nothing shown sets it, so as written the message never prints.
            if (IsLinkConnected() && useLinkFlag)
            {
                Console.WriteLine("Aero Warning: SensorList.getValues() does not support Trigno Link sensors. To" +
                                  " include Trigno Link sensors, use GetComponents()");
                useLinkFlag = false;
            }
            return sensors.ToArray();
        }

        /// <summary>
        /// setSampleMode 'mode' of the sensor(s) in the given pipeline.
        /// </summary>
        /// <param name="componentNum">The index of the component to set the mode of.</param>
        /// <param name="sampleMode">The mode to set the sensor(s) to.</param>
        public void setSampleMode(int componentNum, string sampleMode)
        {
            Component component = GetComponent(componentNum);

            switch (component)
            {
                case SensorTrignoRf sensorTrignoRf:
                    sensorTrignoRf.SelectSampleMode(sampleMode);
                    break;
                case SensorTrignoLinkMoxyBT sensorTrignoLinkMoxyBT:
                    // Enum.TryParse is case-sensitive here, and it also accepts numeric strings
                    // such as "1" even if they are not defined members.
                    if (!Enum.TryParse(sampleMode, out SensorTrignoLinkMoxyBT.UPDATE_TYPE updateMode))
                    {
                        Console.WriteLine($"Aero Warning: Invalid mode: {sampleMode} is not a valid Moxy mode.");
                        return;
                    }
                    sensorTrignoLinkMoxyBT.UpdateType = updateMode;
                    break;
                case SensorTrignoLinkVO2 vo2Comp:
                    SetVO2SampleMode(vo2Comp, sampleMode);
                    break;
                default:
                    Console.WriteLine($"Aero Warning: Cannot assign modes to the sensor type at index {componentNum}");
                    break;
            }
        }

        private void SetVO2SampleMode(SensorTrignoLinkVO2 vo2Comp, string sampleMode)
        {
            // Accepts "calibration = 2 L; mask = Small; vent = Resting; weight = 70.5". The
            // calibration label is optional and case-insensitive, but the mask, vent and weight
            // labels are required. The captured values must match dictionary keys exactly, so "2
            // L" needs its single space and "Extra Small" may have one.
            const string VO2_MODE_PATTERN = @"\s*(?:(?i)calibration = (?-i))*(?<calibration_volume>\S+\s\S+)\s*;\s*(?:(?i)mask = (?-i))(?<mask_size>\S+\s*\S*)\s*;\s*(?:(?i)vent = (?-i))(?<vent_size>\S+)\s*;\s*(?:(?i)weight = (?-i))(?<weight>[\d*\.?\d*]+)";

            Regex regex = new Regex(VO2_MODE_PATTERN);
            Match matches = regex.Match(sampleMode);
            if (!matches.Success)
            {
                // Invalid input only prints a warning and leaves all four VO2 settings unchanged.
                Console.WriteLine($"Aero Warning: The given mode, {sampleMode}, did not pass in four arguments split by a semicolon " +
                                  "(\"CALIBRATION_VOLUME;MASK_SIZE;VENT_SIZE;Weight\").");
                return;
            }

            // Uses the non-short-circuit & so every TryGetValue and TryParse runs and all four out
            // variables are definitely assigned; with && the compiler would reject the later
            // reads. Any single failed lookup still makes isModeParsed false.
            bool isModeParsed = cal_volume_parsing.TryGetValue(matches.Groups["calibration_volume"].Value, out var cal_volume) &
                                mask_size_parsing.TryGetValue(matches.Groups["mask_size"].Value, out var mask_size) &
                                vent_size_parsing.TryGetValue(matches.Groups["vent_size"].Value, out var vent_size) &
                                float.TryParse(matches.Groups["weight"].Value, System.Globalization.CultureInfo.InvariantCulture, out float weight);

            if (!isModeParsed)
            {
                Console.WriteLine($"Aero Warning: Invalid mode: could not successfully parse the given mode, {sampleMode} into VO2 modes.");
                return;
            }

            // The four settings are assigned only after every part has parsed, so a partly valid
            // string changes nothing.
            vo2Comp.CalibrationVolume = cal_volume;
            vo2Comp.MaskSize = mask_size;
            vo2Comp.VentSize = vent_size;
            vo2Comp.Weight = weight;
        }

        /// <summary>
        /// Returns the current sample modes of all the sensors.
        /// </summary>
        /// <returns>List of the sample modes of all the sensors.</returns>
        public List<string> getSampleMode()
        {
            // Indexes line up with GetComponent, RF first then Link, as long as TRIGNO_RF is a
            // source type.
            return GetComponents().Select(x => GetCurrentSensorMode(x)).ToList();
        }

        /// <summary>
        /// Gets the samplemode of the sensor in the list.
        /// </summary>
        /// <param name="sensorIndex">Int corresponding to the sensor.</param>
        /// <exception cref="Exception">
        /// Thrown if invalid index is given.
        /// </exception>
        /// <returns>String value corresponding to the samplemode.</returns>
        public string GetCurrentSensorMode(int sensorIndex)
        {
            return GetCurrentSensorMode(GetComponent(sensorIndex));
        }

        /// <summary>
        /// Gets the available samplemodes of the sensor in the list.
        /// </summary>
        /// <param name="sensorIndex">Int corresponding to the sensor.</param>
        /// <exception cref="Exception">
        /// Thrown if invalid index is given.
        /// </exception>
        /// <returns>String values corresponding to the available samplemodes.</returns>
        public string[] GetSensorModes(int sensorIndex)
        {
            switch (GetComponent(sensorIndex))
            {
                case SensorTrignoRf sensorTrignoRf:
                    return sensorTrignoRf.Configuration.SampleModes;
                case SensorTrignoLinkVO2 vo2SensorTrignoLinkComponent:
                    List<string> possibleModes = new List<string>();
                    foreach (var cal_volume in cal_volume_parsing.Values)
                    {
                        foreach (var mask_size in mask_size_parsing.Values)
                        {
                            foreach (var vent_size in vent_size_parsing.Values)
                            {
                                // Each candidate mode carries the sensor's current weight, because
                                // weight is free-form and cannot be enumerated. The result has 10
                                // × 5 × 3 = 150 entries, each in the format SetVO2SampleMode
                                // accepts.
                                possibleModes.Add(FormatVO2SensorMode(cal_volume, mask_size, vent_size, vo2SensorTrignoLinkComponent.Weight));
                            }
                        }
                    }
                    return possibleModes.ToArray();
                case SensorTrignoLinkMoxyBT:
                    // These names are the only strings the Enum.TryParse in setSampleMode accepts
                    // without a numeric value.
                    return Enum.GetNames(typeof(SensorTrignoLinkMoxyBT.UPDATE_TYPE));
                default:
                    // An empty array means this sensor type has no selectable modes; setSampleMode
                    // prints a warning for such types.
                    return [];
            }
        }

        /// <summary>
        /// Gets the name of a sensor, based on its serial number.
        /// </summary>
        /// <param name="sensor">A sensor of Sensor type.</param>
        /// <returns>The string name of the sensor.</returns>
        public string GetName(SensorTrignoRf sensor)
        {
            string name = sensor.Properties.Sid.ToString();

            switch (sensor.Properties.Type)
            {
                case 14: 
                    name += " (Trigno Avanti)";
                    break;
                case 16:
                    name += " (Avanti Quattro)";
                    break;
                case 17:
                    name += " (Avanti Galileo)";
                    break;
                default: 
                    // Falls back to a letter built from the type code: type 0 gives 'A', 1 gives
                    // 'B' and 2 gives 'C', because 65 is 'A' in ASCII. Codes 14, 16 and 17 never
                    // reach this line.
                    name += $" (Type {(char)(sensor.Properties.Type + 65)} Legacy Trigno Sensor)";
                    break;
            }

            return name;
        }

        /// <summary>
        /// Gets the component of the sensor at the given index.
        /// </summary>
        /// <param name="sensorIndex">Int corresponding to the index that the sensor is located at.</param>
        /// <exception cref="PipelineException">Thrown if sensorpairnumber given is out of bounds for list of sensors.</exception>
        /// <returns>The component at the sensor index.</returns>
        public Component GetComponent(int sensorIndex)
        {
            // Uses the same RF count as GetSensorCount (0 without an RF source), so indexes agree
            // with it and with GetComponents.
            int numRFSensors = GetRFSensorCount();

            // The combined index puts RF sensors first, then Link sensors. With 3 RF and 2 Link
            // sensors, index 4 maps to Link component 1. A negative index falls into the RF
            // branch, and an index past the end of the Link list is not checked here.
            if (sensorIndex < numRFSensors)
            {
                return Pipeline.TrignoRfManager.Components[sensorIndex];
            }
            else if (IsLinkConnected())
            {
                return Pipeline.TrignoLinkManager.Components[sensorIndex - numRFSensors];
            }
            else
            {
                Console.WriteLine($"Aero Error: Tried to get component at an invalid index: {sensorIndex}. " +
                                  $"Please use a value in the range [0, {GetSensorCount()}].");
                throw new PipelineException();
            }
        }

        /// <summary>
        /// Gets all the components associated with the currently connected pipeline.
        /// </summary>
        /// <returns>Array of all connected components.</returns>
        public Component[] GetComponents()
        {
            List<Component> components = new List<Component>();

            if (Pipeline.GetDataSourceTypes().Contains(SourceType.TRIGNO_RF))
            {
                components.AddRange(Pipeline.TrignoRfManager.Components);
            }
            
            if (IsLinkConnected())
            {
                components.AddRange(Pipeline.TrignoLinkManager.Components);
            }
            
            return components.ToArray();
        }

        /// <summary>
        /// Gets the sensor count.
        /// </summary>
        /// <returns>Returns the number of sensors connected.</returns>
        public int GetSensorCount()
        {
            var numRFSensors = GetRFSensorCount();
            var numLinkSensors = IsLinkConnected() ? Pipeline.TrignoLinkManager.Components.Count : 0;
            return numRFSensors + numLinkSensors;
        }

        /// <summary>
        /// Gets the Trigno Rf sensor count.
        /// </summary>
        /// <returns>Returns the number of sensors connected.</returns>
        public int GetRFSensorCount()
        {
            return Pipeline.GetDataSourceTypes().Contains(SourceType.TRIGNO_RF) ? Pipeline.TrignoRfManager.Components.Count : 0;
        }

        /// <summary>
        /// Gets the channel information of the sensor at the index.
        /// </summary>
        /// <param name="sensorIndex">Int corresponding to the sensor.</param>
        /// <returns>Array of dictionaries with properties and values as k, v respectively.</returns>
        public Dictionary<string, string>[] GetSensorChannels(int sensorIndex)
        {
            Component component = GetComponent(sensorIndex);
            // One dictionary per channel, in channel order. A component with no channels yields an
            // empty array.
            Dictionary<string, string>[] chanDicts = new Dictionary<string, string>[component.Chans.Count];
            
            for (var i = 0; i < component.Chans.Count; i++)
            {
                Channel chan = component.Chans[i];
                chanDicts[i] = new Dictionary<string, string>
                {
                    { "Enabled", chan.IsEnabled.ToString() },
                    { "Type", chan.Type.ToString() },
                    { "Name", chan.Name },
                    { "Sample Rate", chan.SampleRate.ToString() },
                    { "Guid", chan.Id.ToString() },
                    { "Unit", chan.Unit.ToString() }
                };
            }

            return chanDicts;
        }

        /// <summary>
        /// Gets the sensor pair number for the given component or -1 if for some reason it is not found.
        /// </summary>
        /// <param name="component">The desired component to find the pair number of.</param>
        /// <returns>The pair number of the component or -1 if it is not found.</returns>
        public int GetSensorPairNumber(Component component)
        {
            switch (component)
            {
                case SensorTrignoRf sensorTrignoRf:
                    // RF sensors report a pair number and Moxy sensors a sticker number. VO2 and
                    // other Link components fall through to -1.
                    return sensorTrignoRf.PairNumber;
                case SensorTrignoLinkMoxyBT sensorTrignoLinkMoxyBT:
                    return sensorTrignoLinkMoxyBT.StickerNumber;
            }
            return -1;
        }

        private bool IsLinkConnected()
        {
            return Pipeline.GetDataSourceTypes().Contains(SourceType.TRIGNO_LINK);
        }

        private string GetCurrentSensorMode(Component component)
        {
            switch (component)
            {
                case SensorTrignoRf sensorTrignoRf:
                    return sensorTrignoRf.Configuration.ModeString;
                case SensorTrignoLinkMoxyBT sensorTrignoLinkMoxyBT:
                    return sensorTrignoLinkMoxyBT.UpdateType.ToString();
                case SensorTrignoLinkVO2 vo2SensorTrignoLinkComponent:
                    return FormatVO2SensorMode(vo2SensorTrignoLinkComponent.CalibrationVolume,
                        vo2SensorTrignoLinkComponent.MaskSize,
                        vo2SensorTrignoLinkComponent.VentSize,
                        vo2SensorTrignoLinkComponent.Weight);
                default:
                    // Components with no known mode format report an empty string, so
                    // getSampleMode keeps one entry per component.
                    return string.Empty;
            }
        }

        private static string FormatVO2SensorMode(SensorTrignoLinkVO2.CALIBRATION_VOLUME calVolume,
            SensorTrignoLinkVO2.MASK_SIZE maskSize,
            SensorTrignoLinkVO2.VENT_SIZE ventSize,
            float weight)
        {

            return $"calibration = {CalVolumeToString(calVolume)}; " +
                   $"mask = {MaskSizeToString(maskSize)}; " +
                   $"vent = {VentSizeToString(ventSize)}; " +
                   $"weight = {weight}";
        }

        private static string CalVolumeToString(SensorTrignoLinkVO2.CALIBRATION_VOLUME calVolume)
        {
            foreach (var cal_pair in cal_volume_parsing)
            {
                // Reverse lookup by linear scan. Each table maps every key to a distinct enum
                // value, so the first match is the only one.
                if (cal_pair.Value == calVolume)
                {
                    return cal_pair.Key;
                }
            }
            Console.WriteLine($"Aero ERROR: no string equivalent available for VO2 mask calibration volume: {calVolume}");
            // This is reached only for an enum value that has no entry in cal_volume_parsing.
            // GetCurrentSensorMode and getSampleMode pass that exception on.
            throw new Exception();
        }

        private static string MaskSizeToString(SensorTrignoLinkVO2.MASK_SIZE maskSize)
        {
            foreach (var mask_pair in mask_size_parsing)
            {
                if (mask_pair.Value == maskSize)
                {
                    return mask_pair.Key;
                }
            }
            Console.WriteLine($"Aero ERROR: no string equivalent available for VO2 mask size: {maskSize}");
            throw new Exception();
        }

        private static string VentSizeToString(SensorTrignoLinkVO2.VENT_SIZE ventSize)
        {
            foreach (var vent_pair in vent_size_parsing)
            {
                if (vent_pair.Value == ventSize)
                {
                    return vent_pair.Key;
                }
            }
            Console.WriteLine($"Aero ERROR: no string equivalent available for VO2 vent size: {ventSize}");
            throw new Exception();
        }

        private readonly Pipeline Pipeline;
        private bool useLinkFlag;

        private static readonly IReadOnlyDictionary<string, SensorTrignoLinkVO2.CALIBRATION_VOLUME> cal_volume_parsing = new Dictionary<string, SensorTrignoLinkVO2.CALIBRATION_VOLUME>()
        {
            {"1 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._1_LITER },
            {"2 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._2_LITER },
            {"3 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._3_LITER },
            {"4 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._4_LITER },
            {"5 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._5_LITER },
            {"6 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._6_LITER },
            {"7 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._7_LITER },
            {"8 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._8_LITER },
            {"9 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._9_LITER },
            {"10 L", SensorTrignoLinkVO2.CALIBRATION_VOLUME._10_LITER }
        };
        private static readonly IReadOnlyDictionary<string, SensorTrignoLinkVO2.MASK_SIZE> mask_size_parsing = new Dictionary<string, SensorTrignoLinkVO2.MASK_SIZE>()
        {
            {"Petite", SensorTrignoLinkVO2.MASK_SIZE.PETITE },
            {"Extra Small", SensorTrignoLinkVO2.MASK_SIZE.EXTRA_SMALL },
            {"Small", SensorTrignoLinkVO2.MASK_SIZE.SMALL },
            {"Medium", SensorTrignoLinkVO2.MASK_SIZE.MEDIUM },
            {"Large", SensorTrignoLinkVO2.MASK_SIZE.LARGE },
        };
        /// <summary>
        /// "Medium" and "Large" are also mask keys, which is fine because each table is looked up
        /// separately. Any key added to these tables must still match the regex group for its
        /// field.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, SensorTrignoLinkVO2.VENT_SIZE> vent_size_parsing = new Dictionary<string, SensorTrignoLinkVO2.VENT_SIZE>()
        {
            {"Medium", SensorTrignoLinkVO2.VENT_SIZE.MEDIUM },
            {"Large", SensorTrignoLinkVO2.VENT_SIZE.LARGE },
            {"Resting", SensorTrignoLinkVO2.VENT_SIZE.RESTING }
        };
    }
}
