/*
 * Defines the base type for a sensor data channel: it stores scaled samples with parallel
 * per-sample flags, exposes rate and unit information, and builds a channel Guid from a nested
 * metadata class. Subclasses supply GetScaledSample, and AddSample applies it to each raw value
 * before storing it, while AddSamples stores values as given. The lists _internalSamples,
 * _internalLostFrameFlag and _internalTriggeredSampleFlags grow together, one entry each per
 * stored sample. ClearSamples empties all three and resets the offset. GetUnitName maps units to
 * display strings, and GetUnits reverses that lookup.
 */
using System;
using System.Collections.Generic;
using SolmeLix.Utils;

namespace SolmeLix.Channels
{
    public abstract class Channel
    {
        /// <summary>
        /// Holds the parts of a Guid (one int, two shorts, eight bytes) so that Id() can rebuild
        /// it; each constructor fills those parts a different way.
        /// </summary>
        public class ChannelMetaData
        {
            private readonly int IntVal;
            private readonly short ShortOne;
            private readonly short ShortTwo;
            private byte[] Bytes;

            /// <summary>
            /// Keeps the first two hyphen-separated groups of parentId, parsed as hex, and replaces
            /// the third with mode plus flag values. Example: mode 3 with dio_0 and dio_2 set gives
            /// 3 + 128 + 32 = 163. The flags are added, not OR-ed, so they combine with the mode
            /// arithmetically. The last eight bytes are random.
            /// </summary>
            public ChannelMetaData(Guid parentId, int mode, bool dio_0, bool dio_1, bool dio_2)
            {
                // Guid.ToString() uses the hyphenated 8-4-4-4-12 hex form, so element 0 has 8 hex
                // digits and element 1 has 4. Base-16 Convert reads them as two's complement, so
                // "ffff" becomes -1 as a short.
                var byteArray = parentId.ToString().Split('-');
                IntVal = Convert.ToInt32(byteArray[0], 16);
                ShortOne = Convert.ToInt16(byteArray[1],16);
                ShortTwo = (short)(mode);
                if (dio_0) ShortTwo = (short) (ShortTwo + 128);
                if (dio_1) ShortTwo = (short) (ShortTwo + 64);
                if (dio_2) ShortTwo = (short) (ShortTwo + 32);
                RandomBytes();
            }

            /// <summary>
            /// Builds every part at random, so each call yields a new Id. The casts to short and
            /// byte keep only the low bits of each random int, so parts can come out zero or
            /// negative despite the minimum of 1.
            /// </summary>
            public ChannelMetaData()
            {
                var min = 1;
                var max = 100000000;
                var random = new Random();
                IntVal = random.Next(min, max);
                ShortOne = (short)random.Next(min, max);
                ShortTwo = (short)random.Next(min, max);
                Bytes = new byte[8];
                for (var i = 0; i < 8; i++)
                {
                    Bytes[i] = (byte)random.Next(min, max);
                }
            }
            /// <summary>
            /// Fills Bytes with eight values, each the low byte of a random int.
            /// </summary>
            private void RandomBytes()
            {
                var min = 1;
                var max = 100000000;
                var random = new Random();
                Bytes = new byte[8];
                for (var i = 0; i < 8; i++)
                {
                    Bytes[i] = (byte)random.Next(min, max);
                }
            }
            public ChannelMetaData(int intVal, short shortOne, short shortTwo)
            {
                IntVal = intVal;
                ShortOne = shortOne;
                ShortTwo = shortTwo;
                RandomBytes();
            }
            /// <summary>
            /// The array is kept by reference, and Id() needs it to hold exactly eight bytes,
            /// because the Guid constructor throws otherwise.
            /// </summary>
            public ChannelMetaData(int intVal, short shortOne, short shortTwo, byte[] bytes)
            {
                IntVal = intVal;
                ShortOne = shortOne;
                ShortTwo = shortTwo;
                Bytes = bytes;
            }

            public Guid Id()
            {
                return new Guid(IntVal, ShortOne, ShortTwo, Bytes);
            }
        }

        public double FrameInterval;
        public string Name;
        public string InternalName;
        public ChannelTypes Type;
        public double MaxValue;
        public double MinValue;
        /// <summary>
        /// AddSample stops storing only once Samples.Count exceeds this value, so AddSample can
        /// store up to MaxSampleCount + 1 entries.
        /// </summary>
        internal int MaxSampleCount { get; set; } = 5000;

        public abstract double GetScaledSample(double sample);
        public int SamplesPerFrame { get; set; }
        public int SampleSize { get; set; }
        /// <summary>
        /// Derived on each read rather than stored: for example, 26 samples per 0.0135 s frame
        /// gives about 1925.9 Hz. Subclasses may override it.
        /// </summary>
        public virtual double SampleRate => SamplesPerFrame / FrameInterval;
        public double NativeSampleRate { get; set; }
        public Units Unit { get; set; }

        public virtual string GetUnitName()
        {
            return GetUnitName(Unit);
        }

        /// <summary>
        /// Units not listed fall to an empty string. Quaternion and Orientation share one string,
        /// and so do their accuracy units.
        /// </summary>
        public static string GetUnitName(Units unit)
        {
            switch (unit)
            {
                case Units.MILLIVOLTS:           return "mV";
                case Units.MicroVolt:            return "µV";
                case Units.G:                    return "G";
                case Units.DEG_S:                return "deg/s";
                case Units.MICROTESLA:           return "µT";
                case Units.Quaternion:
                case Units.Orientation:          return "Quaternions";
                case Units.QuaternionAccuracy:
                case Units.OrientationAccuracy:  return "Orientation Accuracy";
                case Units.Hz:                   return "Hz";
                case Units.DEGS:                 return "deg";
                case Units.Percentage:           return "%";
                case Units.VOLTS:                return "V";
                case Units.g_dl:                 return "g/dl";
                case Units.BPM:                  return "BPM";
                case Units.N:                    return "N";
                case Units.RPM:                  return "RPM";
                case Units.METERS:               return "m";
                case Units.METERS_SECOND:        return "m/s";
                case Units.Cycle:                return "Cycle(s)";
                case Units.L:                    return "L";
                case Units.L_min:                return "L/min";
                case Units.mL_kg_min:            return "mL/kg/min";
                case Units.Revolutions:          return "rev";
                case Units.RADIANS_S:            return "rad/s";
                case Units.Nm:                   return "N m";
                case Units.WATTS:                return "W";
                case Units.Kilograms:            return "kg";
                case Units.BrPM:                 return "BrPM";
                case Units.mL_min:               return "mL/min";
                case Units.Celsius:              return "°C";
                case Units.Fahrenheit:           return "°F";
                case Units.Ounces:               return "oz";
                case Units.Milligrams:           return "mg";
                case Units.Seconds:              return "s";
                default:                         return "";
            }
        }

        /// <summary>
        /// Scans every enum value in the order Enum.GetValues returns them and returns the first
        /// whose display string matches exactly. Because of the shared strings, "Quaternions"
        /// returns whichever of that pair comes first. A string that no unit produces returns
        /// UNKNOWN.
        /// </summary>
        public static Units GetUnits(string unitString)
        {
            var units = (Units[]) Enum.GetValues(typeof(Units));
            foreach (var unit in units)
            {
                if (GetUnitName(unit) == unitString)
                {
                    return unit;
                }
            }

            return Units.UNKNOWN;
        }

        public bool IsBound { get; set; }
        public bool IsEnabled { get; set; }
        public ChannelTiming ChannelTiming { get; }
        public Guid Id { get; set; }

        /// <summary>
        /// Takes the Id from the metadata and creates the three empty sample lists; frame and rate
        /// fields are left for subclasses to set.
        /// </summary>
        protected Channel(ChannelMetaData metaData, Units unit, ChannelTiming channelTiming, bool enableChannel = true)
        {
            Id = metaData.Id();
            Unit = unit;
            ChannelTiming = channelTiming;
            IsEnabled = enableChannel;
            _internalSamples = new List<double>();
            _internalLostFrameFlag = new List<bool>();
            _internalTriggeredSampleFlags = new List<bool>();
            _internalSamplesOffset = 0;
        }

        /// <summary>
        /// Read-only views over the internal lists. Index i in Samples, LostFrameFlag and
        /// TriggeredSampleFlags describes the same sample.
        /// </summary>
        public IReadOnlyList<double> Samples => _internalSamples;
        public IReadOnlyList<bool> LostFrameFlag => _internalLostFrameFlag;
        internal IReadOnlyList<bool> TriggeredSampleFlags => _internalTriggeredSampleFlags;
        protected List<double> _internalSamples { get; set; }

        protected List<bool> _internalLostFrameFlag { get; set; }

        protected List<bool> _internalTriggeredSampleFlags { get; set; }

        internal int InternalSamplesOffset => _internalSamplesOffset;

        protected int _internalSamplesOffset { get; set; }

        /// <summary>
        /// Once the limit is passed, it writes a trace message and returns, so no list changes. A
        /// lost frame stores 0 and skips GetScaledSample, ignoring the raw value. Both flag lists
        /// record their values either way, which keeps all three lists the same length.
        /// </summary>
        public virtual void AddSample(double sample, bool lostframe = false, bool triggered = true)
        {
            if (Samples.Count > MaxSampleCount)
            {
                Plugin.BLE.Abstractions.Trace.Message($"Channel Internal Storage Limit, no new samples will be added...");
                return;
            }
            if (!lostframe)
            {
                _internalSamples.Add(GetScaledSample(sample));
            }
            else
            {
                _internalSamples.Add(0);
            }
            _internalLostFrameFlag.Add(lostframe);
            _internalTriggeredSampleFlags.Add(triggered);
        }

        /// <summary>
        /// Stores values as already scaled: GetScaledSample is not applied, MaxSampleCount is not
        /// checked, and each value is flagged as not lost and triggered.
        /// </summary>
        public void AddSamples(IEnumerable<double> samples)
        {
            foreach (var sample in samples)
            {
                _internalSamples.Add(sample);
                _internalLostFrameFlag.Add(false);
                _internalTriggeredSampleFlags.Add(true);
            }
        }

        /// <summary>
        /// Replaces the stored offset rather than adding to it; ClearSamples resets it to 0.
        /// </summary>
        public void AddOffset(int offset)
        {
            _internalSamplesOffset = offset;
        }

        public void ClearSamples()
        {
            _internalSamples.Clear();
            _internalLostFrameFlag.Clear();
            _internalTriggeredSampleFlags.Clear();
            _internalSamplesOffset = 0;
        }
    }
}
