/*
 * Loads a binary SHPF recording from disk and parses it into a list of channels, each holding its
 * parameters and decoded samples. The constructor reads the whole file into memory and hands it to
 * the nested SHPF parser, which reports a short or malformed file with a console message and a
 * false result. Parsing is one forward pass over the byte array, driven by a shared cursor
 * (mIndex). It checks the header, reads the version at a fixed offset, parses the version-specific
 * header and per-channel parameter blocks, then decodes the interleaved frame data. Every typed
 * reader checks bounds first and throws EndOfStreamException on a short buffer, which initialize
 * turns into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolmeLix.Utils.Trigno;

namespace SolmeLix.Utils.Simulated
{
    class ShpfDataSim
    {
        /// <summary>
        /// Parsed result. Channels are added to its mChannels as they are read, so after a failed
        /// parse it can hold a partial set.
        /// </summary>
        public SHPF shpf;

        public ShpfDataSim(string fileLocation)
        {
            // File read errors, such as a missing path, propagate as exceptions; only parse
            // failures become the console message below.
            var buf = System.IO.File.ReadAllBytes(fileLocation);
            this.shpf = new SHPF(buf);
            if (!shpf.initialize()) Console.WriteLine("SHPF ReadFile Failed. Are you sure it's a valid SHPF file?");
        }


        /// <summary>
        /// Parses an in-memory SHPF buffer with a single forward-moving cursor; of the parsed data,
        /// only mChannels is public.
        /// </summary>
        public class SHPF
        {
            /// <summary>
            /// Entire file contents; the cursor indexes into this array.
            /// </summary>
            private byte[] data;
            /// <summary>
            /// Byte 0 of the file, stored by CheckHeader without validation.
            /// </summary>
            private byte firstParameterBlockIndex;
            private enum ProcessorType
            {
                Intel,
                DEC,
                MIPS,
                Android
            }
            /// <summary>
            /// Keeps its default, Intel, when the header byte is none of the four codes handled in
            /// the header parsers.
            /// </summary>
            private ProcessorType processorType;
            private int headerSize;
            private int parameterOffset;
            /// <summary>
            /// Default is the fallback for any source byte other than 0, 1 or 2. V1 reads one
            /// source for the whole file, V2 one per channel.
            /// </summary>
            public enum DataSource
            {
                Simulated, RF, BT, Default
            }
            private DataSource dataSource;
            private long chunkId;
            private long chunkSize;
            private Int32 creatorId;


            /// <summary>
            /// Read from the fixed offset 32 by CheckVersion; 2 selects the V2 layout and every
            /// other value the V1 layout.
            /// </summary>
            private long version;

            private long indexChunkOffset;
            private long testRunId;
            private long setRunId;
            private long repRunId;
            private long subjectId;
            private long operatorId;
            /// <summary>
            /// Taken from the header, cross-checked against the parameter block, and used as the
            /// bound of the channel loop.
            /// </summary>
            private int channelNum;
            private int sampleNumPerFrame;
            /// <summary>
            /// Number of frames ParseData reads; zero or negative means no samples are read.
            /// </summary>
            private int totalFrame;
            private string recordDate;
            private string testRunName;
            private string setRunName;
            private string repRunName;
            private string testConfigName;
            private string subjectName;
            private string operatorName;
            private string comments;
            private long softwareID;
            private long softwareVersion;

            /// <summary>
            /// Filled in file order, one entry per parameter record; ParseData relies on this order
            /// to split each frame.
            /// </summary>
            public List<Channel> mChannels = new List<Channel>();
            /// <summary>
            /// Shared read cursor: every Get method and Reserve advance it, so the order of reads
            /// must match the file's byte layout exactly.
            /// </summary>
            private int mIndex = 0;

            /// <summary>
            /// Stores the buffer only; initialize must be called before mChannels holds anything.
            /// </summary>
            internal SHPF(byte[] buf) { this.data = buf; }

            /// <summary>
            /// Runs the parse and maps a short buffer to false. The cursor is not reset, so a
            /// second call would read on from where the first stopped.
            /// </summary>
            internal bool initialize()
            {
                try
                {
                    return ParseFile();
                }
                catch (System.IO.EndOfStreamException)
                {
                    Console.WriteLine("Error, the SHPF file ended before all of its content could be read.");
                    return false;
                }
            }

            private bool ParseFile()
            {
                if (!CheckHeader())
                {
                    Console.WriteLine("Error, passed file was NOT an SHPF file.");
                    return false;
                }

                // CheckVersion reads ahead without moving the cursor, which stays at 2, so the
                // chosen header parser starts at byte 2.
                if (CheckVersion() == 2)
                {
                    if (!ParseHeaderV2())
                    {
                        Console.WriteLine("Error parsing header of the SHPF file.");
                        return false;
                    }

                    // Parameters come after the header because they are checked against its
                    // channel count and samples per frame.
                    if (!ParseParameterV2())
                    {
                        Console.WriteLine("Error parsing parameters of the SHPF file.");
                        return false;
                    }
                }
                else
                {
                    if (!ParseHeaderV1())
                    {
                        Console.WriteLine("Error parsing header of the SHPF file.");
                        return false;
                    }

                    if (!ParseParameterV1())
                    {
                        Console.WriteLine("Error parsing parameters of the SHPF file.");
                        return false;
                    }
                }

                // Sample data is read from wherever the parameter parser left the cursor.
                if (!ParseData())
                {
                    Console.WriteLine("Error parsing data from the channels of the SHPF file.");
                    return false;
                }

                return true;
            }

            private bool CheckHeader()
            {
                // Consumes bytes 0 and 1, so the header parsers begin at byte 2.
                this.firstParameterBlockIndex = GetByte();

                // Another check to ensure we have an SHPF file
                if (GetByte() != 0x51)
                {
                    return false;
                }

                return true;
            }

            private long CheckVersion()
            {
                // Checks its own bounds because it indexes the array directly instead of going
                // through Require; buffers under 40 bytes end the parse in initialize.
                if (data.Length < 40) throw new System.IO.EndOfStreamException();
                this.version = BitConverter.ToInt64(data, 32);
                return this.version;
            }

            /// <summary>
            /// Always returns true; a truncated header surfaces instead as EndOfStreamException
            /// from the readers.
            /// </summary>
            private bool ParseHeaderV1()
            { 
                switch ((int)GetByte())
                {
                    case 0x36: this.processorType = ProcessorType.Intel; break;
                    case 0x55: this.processorType = ProcessorType.DEC; break;
                    case 0x56: this.processorType = ProcessorType.MIPS; break;
                    case 0x57: this.processorType = ProcessorType.Android; break;
                }

                this.headerSize = GetUInt32();
                this.parameterOffset = GetInt32();

                switch ((int)GetByte())
                {
                    case 0x00: this.dataSource = DataSource.Simulated; break;
                    case 0x01: this.dataSource = DataSource.RF; break;
                    case 0x02: this.dataSource = DataSource.BT; break;
                    default: this.dataSource = DataSource.Default; break;
                }

                this.chunkId = GetLong();
                this.chunkSize = GetLong();
                this.creatorId = GetInt32();
                // In this layout the eight skipped bytes are exactly bytes 32 to 39, where the
                // version lives: 2 + 1 + 4 + 4 + 1 + 8 + 8 + 4 = 32.
                Reserve(8);
                this.indexChunkOffset = GetLong();
                this.testRunId = GetLong();
                this.setRunId = GetLong();
                this.repRunId = GetLong();
                this.subjectId = GetLong();
                this.operatorId = GetLong();
                this.channelNum = GetUInt32();
                this.sampleNumPerFrame = GetUInt32();
                this.totalFrame = GetUInt32();

                // All eight lengths come first as single bytes and the strings follow in the same
                // order, so no string exceeds 255 bytes.
                var dateLen = GetByte();
                var trLen = GetByte();
                var strLen = GetByte();
                var brLen = GetByte();
                var confLen = GetByte();
                var subjLen = GetByte();
                var inspLen = GetByte();
                var commLen = GetByte();

                this.recordDate = GetString(dateLen);
                this.testRunName = GetString(trLen);
                this.setRunName = GetString(strLen);
                this.repRunName = GetString(brLen);
                this.testConfigName = GetString(confLen);
                this.subjectName = GetString(subjLen);
                this.operatorName = GetString(inspLen);
                this.comments = GetString(commLen);

                return true;
            }

            /// <summary>
            /// Reads the V1 parameter block: a prefix repeating the header's counts, then one
            /// fixed-order record per channel. It returns false only when those counts disagree.
            /// </summary>
            private bool ParseParameterV1()
            {
                Reserve(2);
                int totalChannels = GetInt32();

                // E.g. a header channelNum of 4 against a block value of 3 rejects the file before
                // any channel is read.
                if (this.channelNum != GetInt32()) return false;
                if (this.sampleNumPerFrame != GetInt32()) return false;

                // A negative channelNum skips the loop and leaves no channels.
                for (int i = 0; i < this.channelNum; i++)
                {
                    Channel newChannel = new Channel();
                    // Each V1 record opens with a tag byte and one skipped byte before its 32-bit
                    // fields.
                    newChannel.parameterTag = GetByte();
                    Reserve(1);
                    newChannel.offset = GetInt32();
                    newChannel.parameterSize = GetInt32();
                    newChannel.hardwareChannel = GetInt32();
                    newChannel.externalGain = GetDouble();
                    newChannel.externalOffset = GetDouble();
                    newChannel.internalGain = GetDouble();
                    newChannel.internalOffset = GetDouble();
                    newChannel.requestedNumberOfSamples = GetLong();
                    newChannel.dataIndex = GetInt32();
                    newChannel.rangeMin = GetDouble();
                    newChannel.rangeMax = GetDouble();
                    newChannel.sampleRate = GetDouble();
                    newChannel.requestedsampleRate = GetDouble();
                    newChannel.perChannelBaseFrequencyDivider = GetDouble();
                    newChannel.physicalChannelNumber = GetInt32();
                    newChannel.systemChannelNumber = GetInt32();
                    newChannel.logThisChannel = GetBool();
                    newChannel.userSensorValues = GetBool();
                    newChannel.assignedTimeChannelIndex = GetInt32();
                    newChannel.timeIncrement = GetDouble();
                    newChannel.channelWidth = GetInt32();
                    newChannel.hpfChannelType = GetByte();

                    // An unlisted type byte leaves the default Int16, so ParseData reads that
                    // channel as 2-byte signed samples.
                    var channelDataType = GetByte();
                    if (channelDataType == 0x00) newChannel.channelDataType = Channel.DataType.Int16;
                    else if (channelDataType == 0x01) newChannel.channelDataType = Channel.DataType.UInt16;
                    else if (channelDataType == 0x02) newChannel.channelDataType = Channel.DataType.Int32;
                    else if (channelDataType == 0x03) newChannel.channelDataType = Channel.DataType.Float;
                    else if (channelDataType == 0x04) newChannel.channelDataType = Channel.DataType.Double;

                    var nameLen = GetByte();
                    var unitLen = GetByte();
                    var intNameLen = GetByte();
                    var startTriggerLen = GetByte();
                    var stopTriggerLen = GetByte();
                    var startTimeLen = GetByte();

                    newChannel.name = GetString(nameLen);
                    var unitString = GetString(unitLen);
                    // Matching is exact and case-sensitive: "V" and "VOLTS" both map to volts, and
                    // any other text maps to UNKNOWN.
                    switch (unitString)
                    {
                        case "V":
                        case "VOLTS": newChannel.unit = Units.VOLTS; break;
                        case "MILLIVOLTS": newChannel.unit = Units.MILLIVOLTS; break;
                        case "G": newChannel.unit = Units.G; break;
                        case "MICROTESLA": newChannel.unit = Units.MICROTESLA; break;
                        case "DEG_S": newChannel.unit = Units.DEG_S; break;
                        case "DEGS": newChannel.unit = Units.DEGS; break;
                        case "Quaternion": newChannel.unit = Units.Quaternion; break;
                        case "QuaternionAccuracy": newChannel.unit = Units.QuaternionAccuracy; break;
                        case "Orientation": newChannel.unit = Units.Orientation; break;
                        case "OrientationAccuracy": newChannel.unit = Units.OrientationAccuracy; break;
                        case "Hz": newChannel.unit = Units.Hz; break;
                        default: newChannel.unit = Units.UNKNOWN; break;
                    }

                    newChannel.internalName = GetString(intNameLen);
                    newChannel.startTrigger = GetString(startTriggerLen);
                    newChannel.stopTrigger = GetString(stopTriggerLen);
                    newChannel.startTime = GetString(startTimeLen);

                    this.mChannels.Add(newChannel);
                }

                return true;
            }

            /// <summary>
            /// In the V2 header, the software identity, channel count, samples per frame and header
            /// size come before the run ids. There is no file-level source byte, because V2 stores
            /// a source per channel.
            /// </summary>
            private bool ParseHeaderV2()
            {
                switch ((int)GetByte())
                {
                    case 0x36: this.processorType = ProcessorType.Intel; break;
                    case 0x55: this.processorType = ProcessorType.DEC; break;
                    case 0x56: this.processorType = ProcessorType.MIPS; break;
                    case 0x57: this.processorType = ProcessorType.Android; break;
                }

                Reserve(1);

                this.softwareID = GetLong();
                this.softwareVersion = GetLong();
                this.channelNum = GetUInt32();
                this.sampleNumPerFrame = GetUInt32();
                this.headerSize = GetUInt32();
                // These eight bytes are again bytes 32 to 39, the version CheckVersion already
                // read: 2 + 1 + 1 + 8 + 8 + 4 + 4 + 4 = 32.
                Reserve(8);

                this.testRunId = GetLong();
                this.setRunId = GetLong();
                this.repRunId = GetLong();
                this.subjectId = GetLong();
                this.operatorId = GetLong();
                this.totalFrame = GetUInt32();

                var dateLen = GetByte();
                var trLen = GetByte();
                var strLen = GetByte();
                var brLen = GetByte();
                var confLen = GetByte();
                var subjLen = GetByte();
                var inspLen = GetByte();
                var commLen = GetByte();

                this.recordDate = GetString(dateLen);
                this.testRunName = GetString(trLen);
                this.setRunName = GetString(strLen);
                this.repRunName = GetString(brLen);
                this.testConfigName = GetString(confLen);
                this.subjectName = GetString(subjLen);
                this.operatorName = GetString(inspLen);
                this.comments = GetString(commLen);

                return true;
            }

            /// <summary>
            /// Same prefix check as V1, but each channel record has a different field order, a
            /// per-channel source, and packed flag bits in place of two bool bytes.
            /// </summary>
            private bool ParseParameterV2()
            {
                Reserve(2);
                int totalChannels = GetInt32();

                if (this.channelNum != GetInt32()) return false;
                if (this.sampleNumPerFrame != GetInt32()) return false;

                for (int i = 0; i < this.channelNum; i++)
                {
                    Channel newChannel = new Channel();
                    // A V2 record starts with its size, where a V1 record starts with a tag byte
                    // and an offset.
                    newChannel.parameterSize = GetInt32();
                    newChannel.globalChannelIndex = GetByte();

                    var chanDataSource = GetByte();
                    switch ((int)chanDataSource)
                    {
                        case 0x00: newChannel.chanDataSource = DataSource.Simulated; break;
                        case 0x01: newChannel.chanDataSource = DataSource.RF; break;
                        case 0x02: newChannel.chanDataSource = DataSource.BT; break;
                        default: newChannel.chanDataSource = DataSource.Default; break;
                    }

                    newChannel.sid = GetInt32();
                    newChannel.channelNumber = GetByte();
                    Reserve(1);

                    newChannel.externalGain = GetDouble();
                    newChannel.externalOffset = GetDouble();
                    newChannel.internalGain = GetDouble();
                    newChannel.internalOffset = GetDouble();
                    newChannel.rangeMin = GetDouble();
                    newChannel.rangeMax = GetDouble();
                    newChannel.sampleRate = GetDouble();
                    newChannel.requestedsampleRate = GetDouble();
                    newChannel.requestedNumberOfSamples = GetLong();

                    // Bit 0 sets userSensorValues and bit 1 sets logThisChannel; e.g. 0x03 sets
                    // both and 0x02 sets only logThisChannel.
                    byte ch_sen_flags = GetByte();
                    newChannel.userSensorValues = (ch_sen_flags & 0x01) == 0x01 ? true : false;
                    newChannel.logThisChannel = (ch_sen_flags & 0x02) == 0x02 ? true : false;

                    newChannel.assignedTimeChannelIndex = GetInt32();
                    newChannel.timeIncrement = GetDouble();
                    newChannel.channelWidth = GetInt32();

                    newChannel.hpfChannelType = GetByte();

                    var channelDataType = GetByte();
                    if (channelDataType == 0x00) newChannel.channelDataType = Channel.DataType.Int16;
                    else if (channelDataType == 0x01) newChannel.channelDataType = Channel.DataType.UInt16;
                    else if (channelDataType == 0x02) newChannel.channelDataType = Channel.DataType.Int32;
                    else if (channelDataType == 0x03) newChannel.channelDataType = Channel.DataType.Float;
                    else if (channelDataType == 0x04) newChannel.channelDataType = Channel.DataType.Double;

                    var nameLen = GetByte();
                    var unitLen = GetByte();
                    var intNameLen = GetByte();
                    var startTriggerLen = GetByte();
                    var stopTriggerLen = GetByte();
                    var startTimeLen = GetByte();

                    newChannel.name = GetString(nameLen);
                    var unitString = GetString(unitLen);
                    switch (unitString)
                    {
                        case "V":
                        case "VOLTS": newChannel.unit = Units.VOLTS; break;
                        case "MILLIVOLTS": newChannel.unit = Units.MILLIVOLTS; break;
                        case "G": newChannel.unit = Units.G; break;
                        case "MICROTESLA": newChannel.unit = Units.MICROTESLA; break;
                        case "DEG_S": newChannel.unit = Units.DEG_S; break;
                        case "DEGS": newChannel.unit = Units.DEGS; break;
                        case "Quaternion": newChannel.unit = Units.Quaternion; break;
                        case "QuaternionAccuracy": newChannel.unit = Units.QuaternionAccuracy; break;
                        case "Orientation": newChannel.unit = Units.Orientation; break;
                        case "OrientationAccuracy": newChannel.unit = Units.OrientationAccuracy; break;
                        case "Hz": newChannel.unit = Units.Hz; break;
                        default: newChannel.unit = Units.UNKNOWN; break;
                    }

                    newChannel.internalName = GetString(intNameLen);
                    newChannel.startTrigger = GetString(startTriggerLen);
                    newChannel.stopTrigger = GetString(stopTriggerLen);
                    newChannel.startTime = GetString(startTimeLen);

                    this.mChannels.Add(newChannel);
                }

                return true;
            }

            /// <summary>
            /// Decodes the interleaved frames: each frame holds, for every channel in list order,
            /// channelWidth samples of that channel's type. It returns false on a negative width or
            /// when the remaining bytes cannot hold every frame; bytes after the last frame are
            /// ignored.
            /// </summary>
            private bool ParseData()
            {
                long bytesPerFrame = 0;
                foreach (Channel c in mChannels)
                {
                    if (c.channelWidth < 0) return false;
                    int sampleSize;
                    switch (c.channelDataType)
                    {
                        case Channel.DataType.Int32:
                        case Channel.DataType.Float: sampleSize = 4; break;
                        case Channel.DataType.Double: sampleSize = 8; break;
                        default: sampleSize = 2; break;
                    }
                    // Bytes per frame sum width times sample size, e.g. an Int16 channel of width
                    // 3 and a Double channel of width 1 give 3 × 2 + 1 × 8 = 14. The long cast
                    // keeps each product from overflowing int.
                    bytesPerFrame += (long)c.channelWidth * sampleSize;
                }
                // Nothing to read counts as success and leaves every mSamples list empty.
                if (bytesPerFrame == 0 || totalFrame <= 0) return true;
                long remaining = (long)this.data.Length - this.mIndex;
                // Dividing avoids overflowing bytesPerFrame × totalFrame. E.g. 14 bytes per frame,
                // 100 frames and 1,000 bytes left give 1000 / 100 = 10, below 14, so the file is
                // rejected.
                if (remaining < 0 || bytesPerFrame > remaining / totalFrame) return false;

                // Since the size check passed, the reads below consume at most the remaining bytes
                // and Require cannot fail inside this loop.
                for (long i = 0; i < totalFrame; i++)
                {
                    foreach (Channel c in mChannels)
                    {
                        for (int j = 0; j < c.channelWidth; j++)
                        {
                            switch (c.channelDataType)
                            {
                                case Channel.DataType.Int16:
                                    {
                                        c.mSamples.Add(GetInt16());
                                        break;
                                    }
                                case Channel.DataType.UInt16:
                                    {
                                        c.mSamples.Add(GetUInt16());
                                        break;
                                    }
                                case Channel.DataType.Int32:
                                    {
                                        c.mSamples.Add(GetInt32());
                                        break;
                                    }
                                case Channel.DataType.Float:
                                    {
                                        c.mSamples.Add(GetFloat());
                                        break;
                                    }
                                case Channel.DataType.Double:
                                    {
                                        c.mSamples.Add(GetDouble());
                                        break;
                                    }
                            }
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// No bounds check here; a skip past the end is caught by the next Require.
            /// </summary>
            private void Reserve(int numberOfBytesToSkip = 1)
            {
                mIndex += numberOfBytesToSkip;
            }
            /// <summary>
            /// Throws unless count bytes remain from the cursor. Testing mIndex against Length
            /// minus count avoids the overflow that mIndex + count could hit. E.g. a 10-byte buffer
            /// with mIndex 8 fails Require(4), since 8 &gt; 6.
            /// </summary>
            private void Require(int count)
            {
                if (count < 0 || this.mIndex < 0 || this.mIndex > this.data.Length - count)
                    throw new System.IO.EndOfStreamException();
            }
            /// <summary>
            /// BitConverter.ToBoolean treats any non-zero byte as true.
            /// </summary>
            private bool GetBool()
            {
                Require(1);
                var value = BitConverter.ToBoolean(this.data, this.mIndex);
                this.mIndex += 1;
                return value;
            }
            private byte GetByte()
            {
                Require(1);
                var value = this.data[this.mIndex];
                this.mIndex += 1;
                return value;
            }
            /// <summary>
            /// All multi-byte readers use BitConverter, which follows the host's byte order; the
            /// Int16 value is sign-extended to int.
            /// </summary>
            private int GetInt16()
            {
                Require(2);
                int value = BitConverter.ToInt16(this.data, this.mIndex);
                this.mIndex += 2;
                return value;
            }
            /// <summary>
            /// Widened to int, so values stay in 0 to 65535.
            /// </summary>
            private int GetUInt16()
            {
                Require(2);
                int value = BitConverter.ToUInt16(this.data, this.mIndex);
                this.mIndex += 2;
                return value;
            }
            private int GetInt32()
            {
                Require(4);
                int value = BitConverter.ToInt32(this.data, this.mIndex);
                this.mIndex += 4;
                return value;
            }
            /// <summary>
            /// Decodes with ToInt32, so values from 2^31 upward come back negative.
            /// </summary>
            private int GetUInt32()
            {
                Require(4);
                int value = BitConverter.ToInt32(this.data, this.mIndex);
                this.mIndex += 4;
                return value;
            }
            private long GetLong()
            {
                Require(8);
                long value = BitConverter.ToInt64(this.data, this.mIndex);
                this.mIndex += 8;
                return value;
            }
            private double GetDouble()
            {
                Require(8);
                double value = BitConverter.ToDouble(this.data, this.mIndex);
                this.mIndex += 8;
                return value;
            }
            private float GetFloat()
            {
                Require(4);
                float value = BitConverter.ToSingle(this.data, this.mIndex);
                this.mIndex += 4;
                return value;
            }

            /// <summary>
            /// Decodes len bytes as UTF-8; invalid sequences become replacement characters rather
            /// than throwing.
            /// </summary>
            private string GetString(int len)
            {
                Require(len);
                string s = System.Text.Encoding.UTF8.GetString(this.data, this.mIndex, len);
                this.mIndex += len;
                return s;
            }

            /// <summary>
            /// One channel's parameters and samples. V1 and V2 fill different subsets of these
            /// fields, and the rest keep their defaults.
            /// </summary>
            public class Channel
            {
                //V1
                public byte parameterTag;
                public int offset;
                public int parameterSize;

                public int hardwareChannel;
                public double externalGain;
                public double externalOffset;
                public double internalGain;
                public double internalOffset;
                public long requestedNumberOfSamples;
                public int dataIndex;
                public double rangeMin;
                public double rangeMax;
                public double sampleRate;
                public double requestedsampleRate;
                public double perChannelBaseFrequencyDivider;
                public int physicalChannelNumber;
                public int systemChannelNumber;
                public bool logThisChannel;
                public bool userSensorValues;
                public int assignedTimeChannelIndex;
                public double timeIncrement;
                public int channelWidth;
                public byte hpfChannelType;

                public enum DataType
                {
                    Int16, UInt16, Int32, Float, Double
                }
                public DataType channelDataType;
                public string name;
                public Units unit;
                public string internalName;
                public string startTrigger;
                public string stopTrigger;
                public string startTime;

                /// <summary>
                /// Holds boxed int for Int16, UInt16 and Int32 channels, float for Float and double
                /// for Double, so readers must unbox by type.
                /// </summary>
                public List<object> mSamples = new List<object>();

                //V2
                public byte globalChannelIndex;
                /// <summary>
                /// Filled only by the V2 parser.
                /// </summary>
                public int sid;
                public byte channelNumber;
                public DataSource chanDataSource;
            }
        }

    }
}
