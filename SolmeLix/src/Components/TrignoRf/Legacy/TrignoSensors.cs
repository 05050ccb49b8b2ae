/*
 * Each legacy sensor subclass passes a friendly name and numeric type to its base, marks itself
 * available, takes the first listed sample mode as its default and selects it. TrignoRFLegacy
 * builds channels from the type: types 4, 6, 7, 10, 12 and 13 get one to four analog channels, and
 * any other type gets one EMG channel plus three accelerometer channels. ParseFrames decodes each
 * frame into those channels. Twenty-six big-endian 16-bit words go to channel 0, and a trailing
 * 8-byte word holds two sets of three 10-bit auxiliary values, trimmed at the start and stop
 * frames. Parsing indexes the channel list and reads the flags that configuration sets, so a
 * configuration must be loaded first.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using SolmeLix.Configurations.Component;
using SolmeLix.Configurations;
using SolmeLix.Channels;
using SolmeLix.Utils;
using SolmeLix.Frames;

namespace SolmeLix.Components.TrignoRf.Legacy
{
    internal class NamespaceDoc
    {
    }

    /// <summary>
    /// Type 10 Trigno Analog Input Adapter (legacy) class
    /// </summary>
    public class SensorAnalogInputLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }
        public SensorAnalogInputLegacy(Guid id)
            : base(id, "Trigno Analog Input Adapter", 10)
        {
            // The base constructor already sets Available; this repeats it.
            State = SelectionState.Available;
            // First throws InvalidOperationException if the configuration lists no sample modes;
            // the mode is stored before SelectSampleMode applies it.
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }

    }

    /// <summary>
    /// Type 12 is in the all-analog list, so this sensor gets four analog channels, and its
    /// auxiliary values go to channels 1 to 3.
    /// </summary>
    public class SensorDRLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }
        public SensorDRLegacy(Guid id)
            : base(id, "Trigno DR Sensor", 12)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 5 is not in the all-analog list, so it gets the with-acc layout: one EMG channel and
    /// three accelerometer channels.
    /// </summary>
    public class SensorEKGLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }
        public SensorEKGLegacy(Guid id)
            : base(id, "Trigno EKG Biofeedback Sensor", 5)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 4 gets four analog channels with accelerometer routing of the auxiliary values.
    /// </summary>
    public class SensorFSRLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }
        public SensorFSRLegacy(Guid id)
            : base(id, "FSR Adapter", 4)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 7 gets two analog channels, and the third value of each auxiliary set is stored in
    /// channel 1.
    /// </summary>
    public class SensorGoniometerLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }
        public SensorGoniometerLegacy(Guid id) : base(id, "Goniometer Adapter", 7)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 11 Trigno Im Legacy class
    /// </summary>
    public class SensorImLegacy : SensorTrignoRf
    {
        public override string DefaultMode { get; }

        /// <summary>
        /// Unlike the other classes here, this derives from SensorTrignoRf directly, so it does not
        /// inherit TrignoRFLegacy's channel layout or frame parser; its constructor is internal.
        /// </summary>
        internal SensorImLegacy(Guid id)
            : base(id, "Trigno Im Legacy Sensor", 11)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 6 Load Cell Adapter class
    /// </summary>
    public class SensorLoadCellLegacy : TrignoRFLegacy
    {
        /// <summary>
        /// Type 6 gets one analog channel; neither flag is set, so its auxiliary values are decoded
        /// but not stored.
        /// </summary>
        public override string DefaultMode { get; }
        public SensorLoadCellLegacy(Guid id)
            : base(id, "Load Cell Adapter", 6)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }

    }

    /// <summary>
    /// Type 9 Trigno Mini legacy class
    /// </summary>
    public class SensorMiniLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }

        /// <summary>
        /// Type 9 falls outside the all-analog list and gets the with-acc layout.
        /// </summary>
        public SensorMiniLegacy(Guid id)
            : base(id, "Trigno Mini Sensor", 9)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 2 Trigno legacy (old sensor) for Snap Lead
    /// </summary>
    public class SensorSnapLeadLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }

        /// <summary>
        /// Type 2 gets the with-acc layout.
        /// </summary>
        public SensorSnapLeadLegacy(Guid id) : base(id, "Snap Lead EMG Sensor", 2)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 1 Trigno legacy (old sensor) for Spring Contact
    /// </summary>
    public class SensorSpringContactLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }

        /// <summary>
        /// Type 1 gets the with-acc layout.
        /// </summary>
        public SensorSpringContactLegacy(Guid id) : base(id, "Spring Contact Body Sensor", 1)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 3 Trigno legacy (old sensor), generic sensor
    /// </summary>
    public class SensorStandardLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }

        /// <summary>
        /// The friendly name is optional and defaults to "Generic Sensor"; type 3 gets the with-acc
        /// layout.
        /// </summary>
        public SensorStandardLegacy(Guid id, string friendlyName = "Generic Sensor") : base(id, friendlyName, 3)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }
    }

    /// <summary>
    /// Type 13 Trigno Trigger Adapter (legacy) class
    /// </summary>
    public class SensorTriggerLegacy : TrignoRFLegacy
    {
        public override string DefaultMode { get; }
        /// <summary>
        /// Type 13 gets one analog channel, like type 6.
        /// </summary>
        public SensorTriggerLegacy(Guid id)
            : base(id, "Trigno Trigger Adapter", 13)
        {
            State = SelectionState.Available;
            DefaultMode = Configuration.SampleModes.First();
            SelectSampleMode(DefaultMode);
        }

    }

    /// <summary>
    /// Shared base for the legacy RF sensors that picks a channel layout by type number and decodes
    /// frames into that layout.
    /// </summary>
    public class TrignoRFLegacy : SensorTrignoRf
    {
        /// <summary>
        /// Set for types 4, 10 and 12 and for every with-acc type. It lets the parser send the
        /// three auxiliary values of each set to channels 1, 2 and 3; nothing in this class sets it
        /// back to false.
        /// </summary>
        bool HasAccelerometer;
        /// <summary>
        /// Set only for type 7; it sends the third auxiliary value of each set to channel 1 instead
        /// of channel 3.
        /// </summary>
        bool IsGoni;
        /// <summary>
        /// Channel count chosen by the last load: 1, 2 or 4.
        /// </summary>
        int ChannelCount;

        /// <summary>
        /// Types handled by LegacyConfigurationAllAnalog; the switch there has a case for each of
        /// them.
        /// </summary>
        List<int> AllAnalogTypes = new List<int>() { 4, 6, 7, 10, 12, 13 };
        protected TrignoRFLegacy(Guid id, string friendlyName, int type) : base(id, friendlyName, type)
        {
            State = SelectionState.Available;
        }

        internal override void LoadConfiguration()
        {
            // Type membership alone picks the layout, and the return keeps an all-analog sensor
            // from also running the with-acc build.
            if(AllAnalogTypes.Contains(Properties.Type))
            {
                LegacyConfigurationAllAnalog();
                return;
            }

            LegacyConfigurationWithAcc();
        }
        internal void LegacyConfigurationAllAnalog()
        {
            ApiTrace.Message($"Sensor detected as [ALL ANALOG] type {Properties.Type}");
            // Both lists are replaced rather than cleared, so channels from an earlier load are
            // not carried into the new layout.
            Chans = new List<Channels.Channel>();
            mBoundary = new List<ByteBoundary>();

            // Types 4 and 10 share a case, and 12 sets the same values separately. Types 6 and 13
            // leave both flags as they were, which is false after construction.
            switch(Properties.Type)
            {
                case 4:
                case 10:
                    ChannelCount = 4;
                    HasAccelerometer = true;
                    break;
                case 12:
                    ChannelCount = 4;
                    HasAccelerometer = true;
                    break;
                case 6:
                case 13:
                    ChannelCount = 1;
                    break;
                case 7:
                    ChannelCount = 2;
                    IsGoni = true;
                    break;
            }

            // Only channel 0 uses Sample_Rate; channels 1 onward use Sample_Rate_4.
            for (int i = 0; i < ChannelCount; i++)
            {
                int SampleRate;
                if (i == 0)
                    SampleRate = Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate];
                else
                    SampleRate = Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_4];

                // Fixed at 16 for every channel, whatever the type.
                int BytesExpected = 16;

                // The range is ±5.5 when submode attribute R is 0 and ±11 otherwise; for example,
                // R = 1 gives MinValue -11 and MaxValue 11.
                Channels.Channel newChan = new Channels.Trigno.ChannelTrignoLegacyAnalog(
                    new Channel.ChannelMetaData(
                        Id,
                        Configuration.SampleMode,
                        Configuration.DigitalOutput0,
                        Configuration.DigitalOutput1,
                        Configuration.DigitalOutput2), 
                    SampleRate, BytesExpected, 
                    0,
                    Channels.Trigno.ChannelTrignoLegacyAnalog.OpType.None,
                    Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Mode],
                    Properties.Type)
                {
                    Name = $"Analog {i + 1}",
                    InternalName = $"Analog {i + 1}",
                    Type = ChannelTypes.ANALOG,
                    Unit = Units.MILLIVOLTS,
                    MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11),
                    MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11)
                };
                Chans.Add(newChan);
            }
        }

        /// <summary>
        /// Layout for every type outside the all-analog list: channel 0 is an EMG channel in
        /// millivolts, and channels 1 to 3 are accelerometer channels in G. All four are named
        /// Analog 1 to Analog 4.
        /// </summary>
        internal void LegacyConfigurationWithAcc()
        {
            // Always four channels with accelerometer routing; IsGoni is left as it was.
            HasAccelerometer = true;
            ApiTrace.Message($"Sensor detected as [WITH ACC] type {Properties.Type}");
            ChannelCount = 4;

            Chans = new List<Channels.Channel>();
            mBoundary = new List<ByteBoundary>();

            for (int i = 0; i < ChannelCount; i++)
            {
                int SampleRate;

                if (i == 0)
                    SampleRate = Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate];
                else
                    SampleRate = Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Sample_Rate_4];

                int BytesExpected = 16;

                // Channel 0 is built as a legacy analog channel typed EMG, so the parser's 16-bit
                // words land here.
                if (i == 0)
                {
                    Channels.Channel newChan = new Channels.Trigno.ChannelTrignoLegacyAnalog(
                        new Channel.ChannelMetaData(
                            Id, 
                            Configuration.SampleMode,
                            Configuration.DigitalOutput0,
                            Configuration.DigitalOutput1,
                            Configuration.DigitalOutput2),
                        SampleRate, BytesExpected, 
                        0,
                        Channels.Trigno.ChannelTrignoLegacyAnalog.OpType.None, 
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Mode],
                        Properties.Type)
                    {
                        Name = $"Analog {i + 1}",
                        InternalName = $"Analog {i + 1}",
                        Type = ChannelTypes.EMG,
                        Unit = Units.MILLIVOLTS,
                        MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11),
                        MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11)
                    };
                    Chans.Add(newChan);
                }
                else
                {
                    // The accelerometer channels take no offset or operation arguments, but they
                    // reuse the ±5.5/±11 range keyed on R.
                    Channels.Channel newChan = new Channels.Trigno.Legacy.ChannelTrignoLegacyAcc(
                        new Channel.ChannelMetaData(
                            Id,
                            Configuration.SampleMode,
                            Configuration.DigitalOutput0,
                            Configuration.DigitalOutput1,
                            Configuration.DigitalOutput2),
                        SampleRate, BytesExpected, 
                        Configuration.Attributes[TrignoRfCompConfig.RfDictionary.Mode],
                        Properties.Type)
                    {
                        Name = $"Analog {i + 1}",
                        InternalName = $"Analog {i + 1}",
                        Type = ChannelTypes.ACC,
                        Unit = Units.G,
                        MinValue = -(Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11),
                        MaxValue = (Configuration.Attributes[TrignoRfCompConfig.RfSubmodeDictionary.R] == 0 ? 5.5 : 11)
                    };
                    Chans.Add(newChan);
                }
            }
        }

        /// <summary>
        /// Clears only the channel list; ChannelCount and both flags keep their values until the
        /// next load sets them.
        /// </summary>
        internal override void UnloadConfiguration()
        {
            Chans.Clear();
        }

        /// <summary>
        /// Indexes Chans[0] to Chans[3] according to the flags, so the loaded layout must match
        /// this sensor's type. The frame data must hold at least 60 bytes: 52 for the EMG words and
        /// 8 for the auxiliary word.
        /// </summary>
        internal override void ParseFrames(FwFrame frame)
        {
            // The frame must be a TrignoFrame; otherwise the as-cast gives null and the first
            // member access throws.
            TrignoFrame mFrame = frame as TrignoFrame;

            //variables to hold the boundaries
            short trimStart = 0; short remainingTrimHeader = 0;
            // These defaults keep everything: 26 is the EMG word count per frame and 2 the number
            // of auxiliary sets per frame.
            short trimStop = 26; short remainingTrimTail = 2;
            float sample;

            //Calculate sample boundaries
            if (mFrame.FrameNumber == mFrame.StartFrame)
            {
                //samples from current offset until end of frame
                byte ByteBounds = (byte)((mFrame.StartTime / 1000000.0) * 1925.9259259259259);
                // StartTime is scaled by the constant above and truncated by the byte cast. For
                // example, StartTime 5000 gives 0.005 × 1925.93 ≈ 9.63, so ByteBounds is 9,
                // trimStart is 9 (EMG words 0 to 8 skipped) and remainingTrimHeader is 9 / 13 = 0
                // (no auxiliary set skipped).
                if (ByteBounds > 0)
                {
                    trimStart = (short)(ByteBounds); //back to bytes
                    remainingTrimHeader = (short)(ByteBounds / 13); //samples
                }
            }
            else
            {
                // On frames after the start frame, nothing is skipped at the front.
                trimStart = 0;
                remainingTrimHeader = 0;
            }

            if (mFrame.FrameNumber == mFrame.StopFrame)
            {
                //get number of bytes from beginning of frame until stop
                byte ByteBounds = (byte)((mFrame.StopTime / 1000000.0) * 1925.9259259259259);
                // For example, StopTime 10000 gives ByteBounds 19, so EMG words 0 to 18 are kept
                // and remainingTrimTail is 19 / 13 = 1, which keeps the auxiliary values. With
                // ByteBounds below 13 the tail count is 0 and no auxiliary value of the stop frame
                // is stored.
                if (ByteBounds > 0) //removes 0 sample dataOut issue with boundaries
                {
                    trimStop = ByteBounds; //darn, those back to bytes again
                    remainingTrimTail = (short)(ByteBounds / 13); //samples again
                }
            }
            else if (mFrame.FrameNumber > mFrame.StopFrame && mFrame.StopFrame != 0)
            {
                // Past the stop frame nothing is stored, though the frame is still read. A
                // StopFrame of 0 skips this branch, so later frames keep the full default bounds.
                trimStop = 0;
                remainingTrimTail = 0;
            }

            //skip frames before the start frame
            if (mFrame.FrameNumber >= mFrame.StartFrame)
            {
                // Frames numbered before StartFrame never reach this block and add nothing to any
                // channel.
                byte[] data = mFrame.GetFrameData();

                //Construct the EMG words from the frame bytes
                for (int i = 0; i < (26 * 2); i += 2)
                {
                    if (!mFrame.DroppedFrame)
                    {
                        // data[i] is the high byte, so bytes 0x12 then 0x34 give the word 0x1234.
                        ushort MSB = (ushort)(data[i] << 8);
                        ushort LSB = data[i + 1];
                        ushort EmgAnalog = (ushort)(LSB + MSB);

                        //boundaries check
                        if (trimStart <= 0 && trimStop > 0)
                        {
                            //Add the EMG sample to its channel's queue
                            Chans[0].AddSample(EmgAnalog, false, true);
                        }
                    }
                    else
                    {
                        // A dropped frame adds a zero with the second argument true for each word
                        // position the bounds would keep, so channel 0 gets the same count as for
                        // a received frame.
                        if (trimStart <= 0 && trimStop > 0)
                        {
                            //Lost frame...add dummy data to the EMG channel's queue
                            Chans[0].AddSample(0, true, true);
                        }
                    }
                    // Both counters fall by one per word, so trimStart counts words still to skip
                    // and trimStop counts words still allowed. For example, trimStart 9 with
                    // trimStop 26 keeps words 9 to 25.
                    trimStart--;
                    trimStop--;

                }

                //The last 8 bytes of the frame hold two samples of the auxiliary channels
                if (!mFrame.DroppedFrame)
                {
                    byte[] myBytes = new byte[8];
                    Array.Copy(data, 26 * 2, myBytes, 0, 8);
                    // Bytes 52 to 59 follow the EMG words. Reversing them before BitConverter
                    // makes byte 52 the most significant byte of auxWord on a little-endian
                    // machine.
                    Array.Reverse(myBytes);

                    ulong auxWord = System.BitConverter.ToUInt64(myBytes, 0);

                    /// First sample: three 10 bit values, 20 bits apart
                    ulong firstMask = 0xFFC0000000000000;
                    // The mask keeps bits 63 to 54, and the shift by 48 puts them at bits 15 to 6.
                    // The ushort-to-short cast reads bit 15 as the sign, so a field value of 512
                    // becomes -32768.
                    sample = (short)(ushort)((auxWord & firstMask) >> 48);

                    // remainingTrimTail is never decremented, so within one frame it admits or
                    // blocks every auxiliary value at once.
                    if (remainingTrimHeader <= 0 && remainingTrimTail > 0 && HasAccelerometer)
                    {
                        Chans[1].AddSample(sample, false, true);
                    }

                    firstMask >>= 20;
                    // After one 20-bit shift the mask covers bits 43 to 34, and shifting right by
                    // 28 again puts the field at bits 15 to 6.
                    sample = (short)(ushort)((auxWord & firstMask) >> 28);

                    if (remainingTrimHeader <= 0 && remainingTrimTail > 0 && HasAccelerometer)
                    {
                        Chans[2].AddSample(sample, false, true);
                    }

                    firstMask >>= 20;
                    // Now bits 23 to 14, shifted right by 8 to bits 15 to 6.
                    sample = (short)(ushort)((auxWord & firstMask) >> 8);

                    // The third value goes to channel 1 for a goniometer and to channel 3 for an
                    // accelerometer layout; with neither flag it is decoded and discarded.
                    if (remainingTrimHeader <= 0 && remainingTrimTail > 0)
                    {
                        if(HasAccelerometer || IsGoni)
                        {
                            if(IsGoni)
                            {
                                Chans[1].AddSample(sample, false, true);
                            }
                            else
                            {
                                Chans[3].AddSample(sample, false, true);
                            }
                        }
                    }

                    // Decremented once per auxiliary set and checked again before the second set.
                    // For example, remainingTrimHeader 1 skips this frame's first set and keeps
                    // its second.
                    remainingTrimHeader--;

                    /// Second sample: three 10 bit values, 20 bits apart
                    ulong secondMask = 0x003FF00000000000;
                    // The second set interleaves with the first, in bits 53 to 44, then 33 to 24,
                    // then 13 to 4, each moved to bits 15 to 6; bits 3 to 0 are never read.
                    sample = (short)(ushort)((auxWord & secondMask) >> 38);

                    if (remainingTrimHeader <= 0 && remainingTrimTail > 0 && HasAccelerometer)
                    {
                        Chans[1].AddSample(sample, false, true);
                    }

                    secondMask >>= 20;
                    sample = (short)(ushort)((auxWord & secondMask) >> 18);

                    if (remainingTrimHeader <= 0 && remainingTrimTail > 0 && HasAccelerometer)
                    {
                        Chans[2].AddSample(sample, false, true);
                    }

                    secondMask >>= 20;
                    // Shifted left by 2 because this field ends at bit 4, two below bit 6.
                    sample = (short)(ushort)((auxWord & secondMask) << 2);

                    if (remainingTrimHeader <= 0 && remainingTrimTail > 0)
                    {
                        if (HasAccelerometer || IsGoni)
                        {
                            if (IsGoni)
                            {
                                Chans[1].AddSample(sample, false, true);
                            }
                            else
                            {
                                Chans[3].AddSample(sample, false, true);
                            }
                        }
                    }

                    remainingTrimHeader--;
                }
                else
                {
                    // For a dropped frame the goniometer test comes first and adds two
                    // placeholders to channel 1, one per auxiliary set. The accelerometer branch
                    // adds two to each of channels 1 to 3.
                    if (remainingTrimHeader <= 0 && remainingTrimTail > 0 && IsGoni)
                    {
                        Chans[1].AddSample(0, true, true);
                        Chans[1].AddSample(0, true, true);
                    }
                    else if (remainingTrimHeader <= 0 && remainingTrimTail > 0 && HasAccelerometer)
                    {
                        Chans[1].AddSample(0, true, true);
                        Chans[2].AddSample(0, true, true);
                        Chans[3].AddSample(0, true, true);

                        Chans[1].AddSample(0, true, true);
                        Chans[2].AddSample(0, true, true);
                        Chans[3].AddSample(0, true, true);
                    }

                    remainingTrimHeader--;
                }
            }
        }

    }
}
