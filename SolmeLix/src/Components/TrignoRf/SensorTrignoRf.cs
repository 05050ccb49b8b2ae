/*
 * Models one Trigno RF sensor as a component. Its channel list and its frame bit layout both come
 * from the current sample-mode configuration, and it decodes incoming frames into per-channel
 * samples. SelectSampleMode sets the mode and digital outputs, then calls LoadConfiguration. That
 * rebuilds Chans in a fixed group order: four analog groups, then accelerometer, gyroscope,
 * magnetometer and orientation. Walking those channels in the same order, it also builds
 * mBoundary, one bit range per sample of a frame. ParseFrames walks the channels again in that
 * order, using one mBoundary entry per sample to pull bits from the frame and add the value to the
 * named channel. Shared trigger flags in TimeAlignmentUtility and TrignoRfDataSource decide
 * whether each sample is sent on, so LoadConfiguration must run before ParseFrames.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using SolmeLix.Pipelines;
using SolmeLix.Exceptions;

using SolmeLix.Channels;
using SolmeLix.Events;

using SolmeLix.Utils;
using SolmeLix.Frames;
using SolmeLix.Components;

using SolmeLix.Configurations;

using System.Collections.Concurrent;
using SolmeLix.Contracts;
using SolmeLix.Channels.Trigno;
using Stateless.Graph;
using SolmeLix.Configurations.Component;
using SolmeLix.Components.TrignoRf;



namespace SolmeLix.Components.TrignoRf
{
    /// <summary>
    /// A Component whose Chans are all ChannelTrigno objects built from a TrignoRfCompConfig and
    /// filled from TrignoFrame data.
    /// </summary>
    public class SensorTrignoRf : Component, ITrignoRfComponent
    {
        /// <summary>
        /// Set from the constructor argument; the constructor without slots stores the single value
        /// -1.
        /// </summary>
        public int[] Slots;

        /// <summary>
        /// One entry per sample of a frame, in the order ParseFrames reads them: byte and bit range
        /// in the frame data, sample and native widths, and the index in TrignoChannels that
        /// receives the value. LoadConfiguration replaces it wholesale.
        /// </summary>
        internal List<ByteBoundary> mBoundary;

        public List<ChannelTrigno> TrignoChannels
        {
            // Builds a new list on every read, so changes to the returned list do not reach Chans,
            // and Cast throws if Chans holds anything that is not a ChannelTrigno. ParseFrames
            // reads this property many times per frame, each read making a fresh list.
            get { return Chans.Cast<ChannelTrigno>().ToList(); }
        }

        /// <summary>
        /// Virtual so derived sensor types can supply their own mode name; this class returns only
        /// a placeholder message.
        /// </summary>
        public virtual string DefaultMode
        {
            get
            {
                return "No default mode set";
            }
        }

        internal List<int> LegacyAnalogTypes = new List<int>() { 4, 6, 7, 10, 13 };

        /// <summary>
        /// Writes the type only into the TrignoRfCompConfig, keeps the caller's slot numbers and
        /// always logs the addition.
        /// </summary>
        internal SensorTrignoRf(Guid id, string friendlyName, int type, int[] slots) : base(id)
        {
            Properties = new TrignoProperties();
            InternalConfiguration = new TrignoRfCompConfig(type);

            Slots = slots;
            FriendlyName = friendlyName;
            InternalName = friendlyName;
            ApiTrace.Message("Added " + friendlyName);
        }

        /// <summary>
        /// Used when no slots are known: Slots becomes { -1 }, the type goes into both
        /// Properties.mType and the configuration, and the log line is skipped for an empty
        /// friendly name.
        /// </summary>
        internal SensorTrignoRf(Guid id, string friendlyName, int type) : base(id)
        {
            Properties = new TrignoProperties();
            Properties.mType = type;
            InternalConfiguration = new TrignoRfCompConfig(type);
            Slots = new int[] { -1 };
            FriendlyName = friendlyName;
            InternalName = friendlyName;
            if (friendlyName != "")
            {
                ApiTrace.Message("Added " + friendlyName);
            }
        }

        public TrignoRfCompConfig Configuration
        {
            // The as cast yields null when InternalConfiguration holds some other config type.
            get { return InternalConfiguration as TrignoRfCompConfig; }
            set { InternalConfiguration = value; }
        }

        public TrignoProperties Properties
        {
            // The as cast yields null when InternalProperties holds some other properties type.
            get { return InternalProperties as TrignoProperties; }
            set { InternalProperties = value; }
        }

        public bool IsSelected { get; set; } = false;

        /// <summary>
        /// The window of samples of the current channel that ParseFrames sends on.
        /// </summary>
        internal int startSample;
        internal int stopSample;

        /// <summary>
        /// Selects the mode with this name in Configuration.SampleModes.
        /// </summary>
        public void SelectSampleMode(string mode)
        {
            // Looks the name up in Configuration.AvailableSampleModes. An unknown name is logged
            // and nothing changes, so channels and outputs stay as they are.
            if (!Configuration.AvailableSampleModes.TryGetValue(mode, out var number))
            {
                ApiTrace.Message($"Sample mode {mode} is not available on {FriendlyName}");
                return;
            }
            // Delegates to the numeric overload, which keeps the current digital outputs.
            SelectSampleMode(number);
        }

        public void SelectSampleMode(int mode)
        {
            // Passes the present DigitalOutput0/1 values back in, so only the mode changes, yet
            // the channels are still rebuilt.
            SelectSampleMode(mode, Configuration.DigitalOutput0, Configuration.DigitalOutput1);
        }

        /// <summary>
        /// Makes the mode and digital outputs current and rebuilds the channels from them. A mode
        /// the sensor type lacks leaves the current one in place.
        /// </summary>
        public void SelectSampleMode(int mode, bool dio0, bool dio1)
        {
            // SelectMode reports false for a mode the sensor type does not offer. Returning here
            // also skips the output assignments below, so the digital outputs stay unchanged too.
            if (!Configuration.SelectMode(mode))
            {
                ApiTrace.Message($"Sample mode {mode} is not available on {FriendlyName}");
                return;
            }
            // The outputs are written before LoadConfiguration because it derives digitalType and
            // each channel's metadata from them.
            Configuration.DigitalOutput0 = dio0;
            Configuration.DigitalOutput1 = dio1;
            // Replaces Chans and mBoundary with new lists, so channel objects obtained earlier are
            // no longer the ones ParseFrames feeds.
            LoadConfiguration();
        }

        internal override void UpdateConfiguration(ComponentConfig config)
        {
            // Rejects any non-TrignoRf config before it reaches base.UpdateConfiguration.
            if (config.Type != ConfigType.TrignoRf)
                throw new ComponentException("Error, incorrect configuration applied to trigno sensor ");

            base.UpdateConfiguration(config);
        }

        internal override void LoadConfiguration()
        {
            // Starts from empty lists, so calling this again never carries channels or boundaries
            // over from an earlier mode.
            Chans = new List<Channel>();
            mBoundary = new List<ByteBoundary>();

            // Four flags from the mode choose channel types and names in the analog groups below.
            bool EMG_Capability = false;
            bool EKG_Capability = false;
            bool RMS_Capability = false;
            bool SkinCheckEnabled = false;
            // G-sense data is sent only for sample modes 0 to 7 and not on firmware "28-18"; the
            // flag is passed to the ACC, GYRO and MAG channels.
            bool SendGSenseData = Configuration.SampleMode <= 7 && Properties.Fw != "28-18";


            // Index 0 (W) is used only by orientation; ACC, GYRO and MAG take axis[i + 1] to get
            // X, Y and Z.
            string[] axis = { "W", "X", "Y", "Z" };

            // Capabilities come from substrings of ModeString. These three tests are
            // case-sensitive, unlike the skin test below.
            if (Configuration.ModeString.Contains("EMG"))
            {
                EMG_Capability = true;
            }

            if (Configuration.ModeString.Contains("EKG"))
            {
                EKG_Capability = true;
            }

            if (Configuration.ModeString.Contains("RMS"))
            {
                RMS_Capability = true;
            }

            // Skin checking is on when the mode name contains "skin" in any case, or when the mode
            // number is from 173 to 189 inclusive.
            if (Configuration.ModeString.ToLowerInvariant().Contains("skin") || (Configuration.SampleMode >= 173 && Configuration.SampleMode <= 189))
            {
                SkinCheckEnabled = true;
            }

            // increment numbers the EMG, EKG, RMS and Analog channels, and impCount numbers the
            // impedance ones. Both run on across all four analog groups, so names keep counting
            // rather than restarting per group.
            int increment = 1;
            int impCount = 1;
            int digitalType;

            // digitalType encodes the two outputs as dio0 + 2 × dio1: neither set gives 0, only
            // output 0 gives 1, only output 1 gives 2, both give 3.
            if (Configuration.DigitalOutput0 == false && Configuration.DigitalOutput1 == false)
            {
                digitalType = 0;
            }
            else if (Configuration.DigitalOutput0 == true && Configuration.DigitalOutput1 == false)
            {
                digitalType = 1;
            }
            else if (Configuration.DigitalOutput0 == false && Configuration.DigitalOutput1 == true)
            {
                digitalType = 2;
            }
            else
            {
                digitalType = 3;
            }

            // Group 0: when its sample rate is positive, Num_Mux_Signals channels are made; a rate
            // of 0 skips the group entirely.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate] > 0)
            {
                for (int i = 0; i < Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Num_Mux_Signals]; i++)
                {
                    // The last constructor argument is true in groups 0 and 3, but SensorType !=
                    // 23 in groups 1 and 2.
                    var analog = new ChannelTrignoAnalog(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Op_Update_Rate],
                    ChannelTrignoAnalog.OpType.None, digitalType, Properties.Type, RMS_Capability, true);

                    // Precedence is RMS, then EMG, then EKG, then plain analog, so a mode naming
                    // both RMS and EMG yields RMS channels.
                    if (RMS_Capability)
                    {
                        analog.Name = $"EMG RMS {increment}";
                        analog.InternalName = $"EMG RMS {increment}";
                        analog.Type = ChannelTypes.RMS;
                        increment++;
                    }
                    else if (EMG_Capability)
                    {
                        analog.Name = $"EMG {increment}";
                        analog.InternalName = $"EMG {increment}";
                        analog.Type = ChannelTypes.EMG;
                        increment++;
                    }
                    else if (EKG_Capability)
                    {
                        analog.Name = $"EKG {increment}";
                        analog.InternalName = $"EKG {increment}";
                        analog.Type = ChannelTypes.EKG;
                        increment++;
                    }
                    else
                    {
                        analog.Name = $"Analog {increment}";
                        analog.InternalName = $"Analog {increment}";
                        analog.Type = ChannelTypes.ANALOG;
                        increment++;
                    }

                    // Every channel this method creates gets a symmetric range of ±5.5 when the R
                    // submode attribute is 0, otherwise ±11.
                    analog.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                    analog.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                    // The order of Add calls is the order both the boundary pass below and
                    // ParseFrames rely on.
                    Chans.Add(analog);
                }
            }

            // Group 1 splits out impedance channels. With RMS and skin checking it makes "IMP RMS"
            // channels; for EMG or EKG it does so when skin checking is on or the group's rate is
            // under 80.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_1] > 0)
            {
                for (int i = 0; i < Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Num_Mux_Signals_1]; i++)
                {
                    var analog = new ChannelTrignoAnalog(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_1],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_1],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Op_Update_Rate_1],
                    ChannelTrignoAnalog.OpType.None, digitalType, Properties.Type, RMS_Capability, (Configuration as TrignoRfCompConfig).SensorType != 23);

                    if (RMS_Capability)
                    {
                        if (SkinCheckEnabled)
                        {
                            analog.Type = ChannelTypes.SkinCheck;
                            analog.Name = $"IMP RMS {impCount}";
                            analog.InternalName = $"IMP RMS {impCount}";
                            impCount++;
                        }
                        else
                        {
                            analog.Type = ChannelTypes.RMS;
                            analog.Name = $"EMG RMS {increment}";
                            analog.InternalName = $"EMG RMS {increment}";
                            increment++;
                        }
                    }
                    else if (EMG_Capability)
                    {
                        // Example: an EMG mode without "skin" in its name and with a group-1 rate
                        // of 40 gets a SkinCheck channel named "IMP 1", and increment does not
                        // move.
                        if (SkinCheckEnabled || analog.SampleRate < 80)
                        {
                            analog.Type = ChannelTypes.SkinCheck;
                            analog.Name = $"IMP {impCount}";
                            analog.InternalName = $"IMP {impCount}";
                            impCount++;
                        }
                        else
                        {
                            analog.Type = ChannelTypes.EMG;
                            analog.Name = $"EMG {increment}";
                            analog.InternalName = $"EMG {increment}";
                            increment++;
                        }
                    }
                    else if (EKG_Capability)
                    {
                        if (SkinCheckEnabled || analog.SampleRate < 80)
                        {
                            analog.Type = ChannelTypes.SkinCheck;
                            analog.Name = $"IMP {impCount}";
                            analog.InternalName = $"IMP {impCount}";
                            impCount++;
                        }
                        else
                        {
                            analog.Type = ChannelTypes.EKG;
                            analog.Name = $"EKG {increment}";
                            analog.InternalName = $"EKG {increment}";
                            increment++;
                        }
                    }
                    else
                    {
                        analog.Name = $"Analog {increment}";
                        analog.InternalName = $"Analog {increment}";
                        analog.Type = ChannelTypes.ANALOG;
                        // Sensor type 23 turns this channel into a SkinCheck named two above the
                        // current count, without advancing increment. Example: after one group-0
                        // channel (increment now 2) it is named "Analog 4".
                        if ((Configuration as TrignoRfCompConfig).SensorType != 23)
                        {
                            analog.Name = $"Analog {increment}";
                            analog.InternalName = $"Analog {increment}";
                            analog.Type = ChannelTypes.ANALOG;
                            increment++;
                        }
                        else
                        {
                            analog.Name = $"Analog {increment + 2}";
                            analog.InternalName = $"Analog {increment + 2}";
                            analog.Type = ChannelTypes.SkinCheck;
                        }
                    }

                    analog.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                    analog.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                    Chans.Add(analog);
                }

            }

            // Group 2 has no EKG or impedance branches: when the mode names neither RMS nor EMG,
            // even an EKG mode gets Analog names here.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_2] > 0)
            {
                for (int i = 0; i < Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Num_Mux_Signals_2]; i++)
                {
                    var analog = new ChannelTrignoAnalog(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_2],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_2],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Op_Update_Rate_2],
                    ChannelTrignoAnalog.OpType.None, digitalType, Properties.Type, RMS_Capability, (Configuration as TrignoRfCompConfig).SensorType != 23);

                    if (RMS_Capability)
                    {
                        analog.Name = $"EMG RMS {increment}";
                        analog.InternalName = $"EMG RMS {increment}";
                        analog.Type = ChannelTypes.RMS;
                        increment++;
                    }
                    else if (EMG_Capability)
                    {
                        analog.Name = $"EMG {increment}";
                        analog.InternalName = $"EMG {increment}";
                        analog.Type = ChannelTypes.EMG;
                        increment++;
                    }
                    else
                    {

                        analog.Name = $"Analog {increment}";
                        analog.InternalName = $"Analog {increment}";
                        analog.Type = ChannelTypes.ANALOG;
                        // For sensor type 23 the name is offset by three. Continuing the example
                        // above with increment still 2, this channel is "Analog 5".
                        if ((Configuration as TrignoRfCompConfig).SensorType != 23)
                        {
                            analog.Name = $"Analog {increment}";
                            analog.InternalName = $"Analog {increment}";
                            analog.Type = ChannelTypes.ANALOG;
                            increment++;
                        }
                        else
                        {
                            analog.Name = $"Analog {increment + 3}";
                            analog.InternalName = $"Analog {increment + 3}";
                            analog.Type = ChannelTypes.SkinCheck;
                        }
                    }

                    analog.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                    analog.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                    Chans.Add(analog);
                }
            }

            // Group 3 follows group 1's RMS and EMG rules but has no EKG branch and no
            // sensor-type-23 case.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_3] > 0)
            {
                for (int i = 0; i < Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Num_Mux_Signals_3]; i++)
                {
                    var analog = new ChannelTrignoAnalog(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_3],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_3],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Op_Update_Rate_3],
                    ChannelTrignoAnalog.OpType.None, digitalType, Properties.Type, RMS_Capability, true);

                    if (RMS_Capability)
                    {
                        if (SkinCheckEnabled)
                        {
                            analog.Type = ChannelTypes.SkinCheck;
                            analog.Name = $"IMP RMS {impCount}";
                            analog.InternalName = $"IMP RMS {impCount}";
                            impCount++;
                        }
                        else
                        {
                            analog.Type = ChannelTypes.RMS;
                            analog.Name = $"EMG RMS {increment}";
                            analog.InternalName = $"EMG RMS {increment}";
                            increment++;
                        }
                    }
                    else if (EMG_Capability)
                    {
                        if (SkinCheckEnabled || analog.SampleRate < 80)
                        {
                            analog.Type = ChannelTypes.SkinCheck;
                            analog.Name = $"IMP {impCount}";
                            analog.InternalName = $"IMP {impCount}";
                            impCount++;
                        }
                        else
                        {
                            analog.Type = ChannelTypes.EMG;
                            analog.Name = $"EMG {increment}";
                            analog.InternalName = $"EMG {increment}";
                            increment++;
                        }
                    }
                    else
                    {
                        analog.Name = $"Analog {increment}";
                        analog.InternalName = $"Analog {increment}";
                        analog.Type = ChannelTypes.ANALOG;
                        increment++;
                    }

                    analog.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                    analog.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                    Chans.Add(analog);
                }
            }

            // Inertial groups make a fixed number of axis channels rather than a mux count: three
            // each for ACC, GYRO and MAG, and four plus one accuracy channel for orientation.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_4] > 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    var acc = new ChannelTrignoImAcc(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_4],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_Per_Axis_4],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Range_4],
                    SendGSenseData);

                    acc.Name = "ACC " + axis[(i + 1)];
                    acc.InternalName = "ACC " + axis[(i + 1)];
                    acc.Type = ChannelTypes.ACC;
                    acc.Unit = Units.G;

                    acc.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                    acc.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                    Chans.Add(acc);
                }
            }

            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_5] > 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    var gyro = new ChannelTrignoImGyro(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_5],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_Per_Axis_5],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Range_5],
                    SendGSenseData);

                    gyro.Name = "GYRO " + axis[i + 1];
                    gyro.InternalName = "GYRO " + axis[i + 1];
                    gyro.Type = ChannelTypes.GYRO;
                    gyro.Unit = Units.DEG_S;

                    gyro.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                    gyro.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                    Chans.Add(gyro);
                }
            }

            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_6] > 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Unlike ACC and GYRO, the magnetometer constructor takes no range attribute.
                    var mag = new ChannelTrignoImMagnetometer(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_6],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Size_Per_Axis_6],
                    SendGSenseData);

                    mag.Name = "MAG " + axis[i + 1];
                    mag.InternalName = "MAG " + axis[i + 1];
                    mag.Type = ChannelTypes.MAG;
                    mag.Unit = Units.MICROTESLA;

                    mag.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                    mag.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                    Chans.Add(mag);
                }
            }

            // Orientation makes W, X, Y and Z channels and then one accuracy channel, which must
            // come directly after them. The boundary pass sends the 16-bit field that follows the
            // four elements to the fifth index.
            if (Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_7] > 0)
            {
                for (int i = 0; i < 4; i++)
                {
                    ChannelTrignoImOf orientation = new ChannelTrignoImOf(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_7],
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Element_Size_7],
                    Units.Orientation);

                    orientation.Name = "ORIENTATION " + axis[i];
                    orientation.InternalName = "ORIENTATION " + axis[i];
                    orientation.Type = ChannelTypes.ORIENTATION;
                    orientation.Unit = Units.Orientation;

                    orientation.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                    orientation.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                    Chans.Add(orientation);
                }

                // The accuracy channel's element size is half of Element_Size_7, e.g. 16 for an
                // element size of 32.
                ChannelTrignoImOfAccuracy accuracy = new ChannelTrignoImOfAccuracy(new Channel.ChannelMetaData(Id, Configuration.SampleMode, Configuration.DigitalOutput0, Configuration.DigitalOutput1, Configuration.DigitalOutput2),
                Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_7],
                Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Element_Size_7] / 2,
                Units.OrientationAccuracy);

                accuracy.Name = "ORIENTATION ACCURACY";
                accuracy.InternalName = "ORIENTATION ACCURACY";
                accuracy.Type = ChannelTypes.ACCURACY;
                accuracy.Unit = Units.OrientationAccuracy;

                accuracy.MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11);
                accuracy.MaxValue = Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11;

                Chans.Add(accuracy);
            }

            // Second pass: walks TrignoChannels in the order just built and lays every sample of a
            // frame end to end from bit 0, most significant bit first. currbit is the running bit
            // cursor and currChan the index of the channel being walked.
            int currbit = 0;


            int currChan = 0;
            int accCount = 0;
            int gyroCount = 0;

            // Indices of the first ACC, GYRO and orientation channel; each stays -1 until that
            // channel is met.
            int accidx = -1;
            int gyroidx = -1;
            int magidx = -1;

            foreach (ChannelTrigno chan in TrignoChannels)
            {
                if (chan is ChannelTrignoAnalog)
                {
                    for (int i = 0; i < chan.SamplesPerFrame; i++)
                    {
                        // Example for a 12-bit sample at currbit 12: it begins at byte 1 bit 4,
                        // the cursor moves to 24, and its last bit, 23, is byte 2 bit 7.
                        var beginIndex = currbit / 8;
                        var beginOffset = currbit % 8;

                        currbit += chan.SampleSize;

                        var endIndex = ((currbit - 1) / 8);
                        var endOffset = (currbit - 1) % 8;

                        // RMS samples get a 32-bit native width and other analog samples 16;
                        // ParseFrames uses the native width to shift each value into place.
                        if (RMS_Capability)
                        {
                            mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset, chan.SampleSize, 32, 0x0000_0000, currChan));
                        }
                        else
                        {
                            mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset, chan.SampleSize, 16, 0x0000_8000, currChan));
                        }
                    }
                }

                if (chan is ChannelTrignoImAcc)
                {
                    // All ACC boundaries point at accidx + accCount % 3, so samples go round-robin
                    // X, Y, Z whichever ACC channel the loop is on. With 2 samples per frame, the
                    // X channel's turn fills X and Y, the Y channel's turn Z and X, and the Z
                    // channel's turn Y and Z, reading the frame as axis-interleaved.
                    if (accidx == -1)
                    {
                        accidx = currChan;
                    }

                    for (int i = 0; i < chan.SamplesPerFrame; i++)
                    {
                        var beginIndex = currbit / 8;
                        var beginOffset = currbit % 8;

                        currbit += chan.SampleSize;

                        var endIndex = ((currbit - 1) / 8);
                        var endOffset = (currbit - 1) % 8;

                        mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset, chan.SampleSize, 16, 0x0000_0000, ((accCount % 3) + accidx)));
                        accCount++;
                    }
                }

                if (chan is ChannelTrignoImGyro)
                {

                    // Same round-robin as ACC, counted from the first GYRO channel.
                    if (gyroidx == -1)
                    {
                        gyroidx = currChan;
                    }

                    for (int i = 0; i < chan.SamplesPerFrame; i++)
                    {
                        var beginIndex = currbit / 8;
                        var beginOffset = currbit % 8;

                        currbit += chan.SampleSize;

                        var endIndex = ((currbit - 1) / 8);
                        var endOffset = (currbit - 1) % 8;

                        mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset, chan.SampleSize, 16, 0x0000_0000, ((gyroCount % 3) + gyroidx)));
                        gyroCount++;
                    }
                }

                if (chan is ChannelTrignoImMagnetometer)
                {
                    // Magnetometer samples are not interleaved; each boundary targets the channel
                    // being walked.
                    for (int i = 0; i < chan.SamplesPerFrame; i++)
                    {
                        var beginIndex = currbit / 8;
                        var beginOffset = currbit % 8;

                        currbit += chan.SampleSize;

                        var endIndex = ((currbit - 1) / 8);
                        var endOffset = (currbit - 1) % 8;

                        mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset, chan.SampleSize, 16, 0x0000_0000, currChan));
                    }
                }

                ////Orientation
                if (chan is ChannelTrignoImOf)
                {
                    // Only the first orientation channel lays out boundaries. For each sample it
                    // writes four elements for indices magidx to magidx + 3, then a 16-bit field
                    // for magidx + 4, the accuracy channel. The other four channels add none;
                    // ParseFrames still walks all five for 5 × SamplesPerFrame entries, which
                    // matches when all five report the same SamplesPerFrame.
                    if (magidx == -1)
                    {
                        magidx = currChan;

                        for (int i = 0; i < chan.SamplesPerFrame; i++)
                        {
                            int idx = 0;

                            for (int j = 0; j < 4; j++)
                            {
                                var beginIndex = currbit / 8;
                                var beginOffset = currbit % 8;

                                currbit += chan.SampleSize;

                                var endIndex = ((currbit - 1) / 8);
                                var endOffset = (currbit - 1) % 8;

                                mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset, chan.SampleSize, 32, 0x0000_0000, idx + magidx));

                                idx++;
                            }

                            {
                                var beginIndex = currbit / 8;
                                var beginOffset = currbit % 8;

                                // The cursor moves a fixed 16 bits for this field, whatever
                                // chan.SampleSize is.
                                currbit += 16;

                                var endIndex = ((currbit - 1) / 8);
                                var endOffset = (currbit - 1) % 8;

                                mBoundary.Add(new ByteBoundary(beginIndex, beginOffset, endIndex, endOffset, chan.SampleSize, 32, 0x0000_0000, idx + magidx));
                            }
                        }
                    }
                }

                // Counts every channel, including ones that added no boundaries, so currChan stays
                // equal to the channel's index in TrignoChannels.
                currChan++;

            }
        }

        internal override void UnloadConfiguration()
        {
            // Empties the channel list only; mBoundary keeps its entries until the next
            // LoadConfiguration replaces it.
            Chans.Clear();
        }

        internal override void ParseFrames(FwFrame f)
        {
            // Expects f to be a TrignoFrame; the as cast gives null otherwise and the next line
            // would throw.
            TrignoFrame frame = f as TrignoFrame;
            byte[] data = frame.GetFrameData();

            // u indexes mBoundary across the whole frame and advances once per sample added,
            // dropped or not.
            int u = 0;

            // Walks channels in LoadConfiguration order, but the channel that receives a value is
            // idx.ChannelIndex from the boundary, not trigChan. That is how interleaved ACC, GYRO
            // and orientation samples reach their own channels.
            for (int trigChan = 0; trigChan < TrignoChannels.Count; trigChan++)
            {
                int dropMax = 0;

                int numSamples = TrignoChannels[trigChan].SamplesPerFrame;
                // numSamples / ts is this channel's samples per unit of FrameInterval time, used
                // below to turn trigger times into sample positions.
                double ts = TrignoChannels[trigChan].FrameInterval;

                // Reset per channel so a window computed for one channel does not carry over to
                // the next.
                startSample = 0;
                stopSample = numSamples;

                for (int ch = 0; ch < numSamples; ch++)
                {

                    ByteBoundary idx = mBoundary[u];

                    bool sendToEvent = false;

                    // While a start trigger is enabled and awaited: at the start frame a sample is
                    // sent only once the channel already holds at least startSample samples; after
                    // the start frame every sample is sent and this sensor is marked triggered.
                    if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER)
                    {
                        if (frame.FrameNumber == frame.StartFrame)
                        {
                            // Example: numSamples 10, ts 0.01 and StartTime 5000 give 5000e-6 ×
                            // 1000, about 5, truncated toward zero by the cast.
                            startSample = (int)(1.0E-6 * frame.StartTime * ((double)numSamples / ts));
                            sendToEvent = TrignoChannels[idx.ChannelIndex].Samples.Count >= startSample;
                        }
                        else if (frame.FrameNumber > frame.StartFrame)
                        {
                            sendToEvent = true;
                            DataSources.TrignoRfDataSource.TRIGGERED_SENSORS[DataSources.TrignoRfDataSource.SENSOR_INDEX_BY_GUID[Id]] = true;

                            // When the shared check reports every sensor triggered, waiting for
                            // start ends, and waiting for stop begins if a stop trigger is
                            // enabled.
                            if (DataSources.TrignoRfDataSource.ALL_SENSORS_TRIGGERED(true))
                            {
                                TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = false;

                                if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE)
                                {
                                    TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = true;
                                }
                            }
                        }
                    }

                    // The stop trigger mirrors the start: at the stop frame a sample is sent only
                    // while the channel holds fewer than stopSample samples; past it nothing is
                    // sent and this sensor's triggered flag is cleared.
                    if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER)
                    {
                        if (frame.FrameNumber == frame.StopFrame)
                        {
                            stopSample = (int)(1.0E-6 * frame.StopTime * ((double)numSamples / ts));
                            sendToEvent = TrignoChannels[idx.ChannelIndex].Samples.Count < stopSample;
                        }
                        else if (frame.FrameNumber > frame.StopFrame)
                        {
                            sendToEvent = false;
                            DataSources.TrignoRfDataSource.TRIGGERED_SENSORS[DataSources.TrignoRfDataSource.SENSOR_INDEX_BY_GUID[Id]] = false;

                            // Once all sensors are cleared, waiting for stop ends. With a start
                            // trigger enabled and soft triggering active, the start trigger is
                            // awaited again for another cycle.
                            if (DataSources.TrignoRfDataSource.ALL_SENSORS_TRIGGERED(false))
                            {
                                TimeAlignmentUtility.Instance.AWAIT_STOP_TRIGGER = false;

                                if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && TimeAlignmentUtility.Instance.SOFT_TRIGGERING_ACTIVE)
                                {
                                    TimeAlignmentUtility.Instance.AWAIT_START_TRIGGER = true;
                                }
                            }

                        }
                    }

                    // These cases run after the trigger blocks and override them: start-only after
                    // the start frame, both triggers strictly between start and stop frames,
                    // stop-only before the stop frame, or no triggers all send. Any other case
                    // keeps the value set above, e.g. the exact start or stop frame with both
                    // triggers enabled.
                    if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && !TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && frame.FrameNumber > frame.StartFrame)
                    {
                        sendToEvent = true;
                    }
                    else if (TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && frame.FrameNumber > frame.StartFrame && TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && frame.FrameNumber < frame.StopFrame)
                    {
                        sendToEvent = true;
                    }
                    else if (TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE && !TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && frame.FrameNumber < frame.StopFrame)
                    {
                        sendToEvent = true;
                    }
                    else if (!TimeAlignmentUtility.Instance.START_TRIGGER_ENABLE && !TimeAlignmentUtility.Instance.STOP_TRIGGER_ENABLE)
                    {
                        sendToEvent = true;
                    }

                    // Storage window: the frame must lie between StartFrame and StopFrame
                    // inclusive, and a StopFrame of UInt64.MaxValue means no upper limit. Outside
                    // the window nothing is added and u does not move.
                    if (frame.FrameNumber <= frame.StopFrame || frame.StopFrame == UInt64.MaxValue)
                    {
                        if (frame.FrameNumber >= frame.StartFrame)
                        {
                            {
                                // A dropped frame adds a zero flagged as dropped for each expected
                                // sample and still advances u, so later channels keep reading
                                // their own boundaries.
                                if (frame.DroppedFrame)
                                {
                                    TrignoChannels[idx.ChannelIndex].AddSample(0, true, sendToEvent);

                                    u++;
                                    dropMax++;
                                }
                                else
                                {
                                    Int64 val = 0;

                                    int b;

                                    // Bytes are read big-endian from BeginIndex up to EndIndex.
                                    // The first byte is masked with 0xff >> BeginOffset to drop
                                    // the bits before the sample, since bit 0 of the cursor is a
                                    // byte's most significant bit.
                                    for (b = idx.BeginIndex; b != idx.EndIndex; b++)
                                    {

                                        if (b == idx.BeginIndex)
                                        {
                                            val += data[b] & (0x00ff >> idx.BeginOffset);
                                            val <<= 8;
                                        }
                                        else
                                        {
                                            val += data[b];
                                            val <<= 8;
                                        }
                                    }

                                    // Adds the last byte without shifting. When the sample sits in
                                    // one byte the loop did not run, so the begin mask is applied
                                    // here instead.
                                    if (b == idx.BeginIndex)
                                    {
                                        val += data[b] & (0x00ff >> idx.BeginOffset);
                                    }
                                    else
                                    {
                                        val += data[b];
                                    }

                                    // Drops the bits after the sample's last bit. Example: begin
                                    // byte 1 bit 4 and end byte 2 bit 7 give (data[1] & 0x0f) << 8
                                    // plus data[2], shifted by 0, a 12-bit value.
                                    val >>= 7 - idx.EndOffset;

                                    // Scales to the native width: a 12-bit sample with a native
                                    // width of 16 is shifted left 4, while a sample wider than
                                    // native loses its low bits. No sign extension is done here.
                                    if (idx.NativeSize >= idx.SampleSize)
                                    {
                                        val <<= idx.NativeSize - idx.SampleSize;
                                    }
                                    else
                                    {
                                        val >>= idx.SampleSize - idx.NativeSize;
                                    }

                                    // The value goes to the boundary's channel, along with the
                                    // sendToEvent flag worked out above.
                                    TrignoChannels[idx.ChannelIndex].AddSample(val, false, sendToEvent);

                                    u++;
                                    dropMax++;

                                }
                            }

                        }
                    }
                }
            }
        }
    }
}
