using System;
using System.Collections.Generic;
using SolmeLix.EvrelixDevices;

namespace SolmeLix.Frames
{
    /// <summary>
    /// Base attributes of all evrelix data frames
    /// </summary>
    internal abstract class FwFrame
    {
        /// <summary>
        /// The connection type of the evrelix device that this frame is from
        /// </summary>
        internal SourceType DSType { get; set; }

        /// <summary>
        /// Frame number as received on the API side of the firmware's
        /// data stream (1,2,3 ...). Will be off (different) from the 
        /// firmware's frame number is any packets were dropped anywhere
        /// in the data stream
        /// </summary>
        internal uint FrameNumber { get; set; }

        /// <summary>
        /// The Component that this data is generated from (e.g., BT channel #1,2,...)
        /// </summary>
        internal Guid ComponentId { get; set; }

        /// <summary>
        /// Identifier to mark a frame as either "Dropped" (i.e., packets were 
        /// dropped anywhere in the data stream),
        /// </summary>
        internal bool DroppedFrame { get; set; }
    }

    /// <summary>
    /// Frame from a Bluetooth sensor; checksum validity is worked out once, in the constructor.
    /// </summary>
    internal class BtFrame : FwFrame //AvantiSensor frame type
    {
        /// <summary>  byte buffer for storing sensor data </summary>
        public byte[] ByteBuff;
        /// <summary>  number of bytes in a data frame </summary>
        public int Length;
        /// <summary>  flags in data frame that correspond to Avanti sensor boolean reads </summary>
        public byte Flags;
        /// <summary>  checksum value from data frame, should equal the calculated checksum</summary>
        public byte Checksum;
        /// <summary>  validated data frame against checksum </summary>
        public bool ValidChecksum;
        /// <summary>  original byte frame sent from avanti sensor, holds most recent status flags </summary>
        public byte[] OriginalPacket;

        /// <summary>
        /// Bluetooth data frame constructor - sets the public values for easier access
        /// then request checksum confirmation
        /// </summary>
        /// <param name="length">number of bytes in the data frame</param>
        /// <param name="frameNumber">frame number for data synch frame0, frame1, etc.</param>
        /// <param name="id">associated component guid that created the data </param>
        /// <param name="flags">flags set in the data frame</param>
        /// <param name="data">saved sensor data </param>
        /// <param name="originalPacket">the original byte message as the component sent it</param>
        /// <param name="checksum">the checksum calculated by the sensor for validation</param>
        /// <param name="droppedFrame">flags if the frame had any issues during reads</param>
        internal BtFrame(int length, uint frameNumber, Guid id, byte flags, byte[] data, byte[] originalPacket, byte checksum,
            bool droppedFrame)
        {
            // Length must not exceed originalPacket.Length, or the checksum loop indexes past the
            // array.
            Length = length;
            FrameNumber = frameNumber;
            Flags = flags;
            ByteBuff = data;
            Checksum = checksum;
            OriginalPacket = originalPacket;
            DroppedFrame = droppedFrame;
            ComponentId = id;
            DSType = SourceType.TRIGNO_BT;

            //Checksum
            if (DroppedFrame)
            {
                // Dropped frames are never checked and always count as invalid.
                ValidChecksum = false;
            }
            else
            {
                // The last byte is the checksum itself, so only the first Length - 1 bytes are
                // summed.
                var chkSum = CalculateChecksum(originalPacket, Length - 1);

                ValidChecksum = chkSum == checksum;
            }
        }

        /// <summary>
        /// Required for Bluetooth (BT) sensors - Calculate checksum as per 
        /// avanti firmware spec
        /// </summary>
        /// <param name="data">data frame from sensor</param>
        /// <param name="numBytes">number of bytes in frame</param>
        /// <returns>calculated checksum</returns>
        private byte CalculateChecksum(byte[] data, int numBytes)
        {
            // Sums the bytes, folds the carries back into 8 bits and inverts. Example: bytes 0xFF
            // and 0x02 sum to 0x101; folding gives 0x01 + 0x01 = 0x02; inverting gives 0xFD.
            var index = 0;
            var returnValue = 0;

            while (numBytes > 0)
            {
                returnValue += data[index++];
                numBytes--;
            }

            // Each fold adds the high part back into the low byte; three passes absorb every carry
            // for the sums this loop produces.
            returnValue = (returnValue >> 8) + (returnValue & 0xFF);
            returnValue = (returnValue >> 8) + (returnValue & 0xFF);
            returnValue = (returnValue >> 8) + (returnValue & 0xFF);

            returnValue ^= 0xFF;

            return (byte)returnValue;
        }

        /// <summary>
        /// read and save sequence number from data frame - avanti sensor
        /// </summary>
        /// <param name="notifyData">data frame from sensor</param>
        /// <returns>sequence/frame number</returns>
        public int ParseSequenceNumber(byte[] notifyData)
        {
            const int SHIFT_AMOUNT = 8;
            // With byte 0 at 0x80 or above, the shift reaches the sign bit and the result is
            // negative.
            return ((notifyData[0] & 0xFF) << (SHIFT_AMOUNT + SHIFT_AMOUNT + SHIFT_AMOUNT)) +
                ((notifyData[1] & 0xFF) << (SHIFT_AMOUNT + SHIFT_AMOUNT)) +
                ((notifyData[2] & 0xFF) << SHIFT_AMOUNT) +
                ((notifyData[3] & 0xFF));
        }

        /// <summary>
        /// Check sum parse of the original data frame - avanti sensor
        /// </summary>
        /// <returns>always false</returns>
        public bool ParseCheckSum()
        {
            return false;
        }
    }

    /// <summary>
    /// Frame from a Trigno base; Debug holds a label built once from the frame number and component
    /// id.
    /// </summary>
    internal class TrignoFrame : FwFrame
    {
        public string Debug;
        public int StartTime;
        public uint StartFrame;
        public int StopTime;
        public uint StopFrame;
        public bool[] TriggeringFlags;
        public byte[] Buf;

        public TrignoFrame(Guid id, uint frameNumber, int startTime, uint startFrame, int stopTime, uint stopFrame, bool droppedFrame, SourceType type, byte[] data)
        {
            ComponentId = id;
            FrameNumber = frameNumber;
            StartTime = startTime;
            DroppedFrame = droppedFrame;
            Debug = "Frame " + FrameNumber.ToString() + " - Sensor " + id.ToString();
            StartFrame = startFrame;
            StopFrame = stopFrame;
            StopTime = stopTime;
            Buf = data;
            DSType = type;
        }

        /// <summary>
        /// Returns the stored array itself, so callers share it with the frame.
        /// </summary>
        public byte[] GetFrameData()
        {
            return Buf;
        }
    }

    internal class RFDiagnosticFrame : FwFrame
    {
        public int Slot;
        public string RadioData;

        /// <summary>
        /// Diagnostic frames always use the shared RF diagnostic component id and are never marked
        /// dropped.
        /// </summary>
        public RFDiagnosticFrame(uint frameNumber, int slot, string binaryInformation)
        {
            DSType = SourceType.TRIGNO_RF;
            ComponentId = DataSources.TrignoRfDataSource.RfDiagnosticGuid;
            FrameNumber = frameNumber;
            DroppedFrame = false;
            Slot = slot;
            RadioData = binaryInformation;
        }
    }

    internal class SimFrame : FwFrame
    {
        public List<double> mData;
        public ushort OffsetTime;

        public SimFrame(Guid id, uint frameNum, List<double> data, ushort offset)
        {
            DSType = SourceType.SIMULATED;
            ComponentId = id;
            FrameNumber = frameNum;
            mData = data;
            OffsetTime = offset;
        }
    }
}
