using System;
using SolmeLix.EvrelixDevices;
using SolmeLix.Frames;

namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// Gathers the packets of one sensor into frames. A frame of n packets holds each packet's
    /// payload at slot * dataSize. An RF packet (no count given) is the receiver's wireless data
    /// packet: 2 bytes frame number, a status byte and the slot byte, then dataSize payload bytes.
    /// A packet given with a count is payload only (the Link, one packet a frame). The first packet
    /// of each frame takes the frame number and trigger window handed to Init; a frame with a
    /// dropped packet is marked dropped.
    /// </summary>
    internal class RfFrameBuilder
    {
        private const int RfHeaderLength = 4;

        private readonly int mPacketsPerFrame;
        private readonly int mDataSize;
        private readonly Guid mId;

        private byte[] mFrameData;
        private int mPackets;
        private bool mDropped;
        private uint mFrameNumber;
        private int mStartTime;
        private uint mStartFrame;
        private int mStopTime;
        private uint mStopFrame;

        internal RfFrameBuilder(int packetsPerFrame, int dataSize, Guid id)
        {
            mPacketsPerFrame = packetsPerFrame;
            mDataSize = dataSize;
            mId = id;
        }

        /// <summary>
        /// True while no packet of the next frame has arrived.
        /// </summary>
        internal bool NeedsInit { get; private set; } = true;

        /// <summary>
        /// Drops a frame in progress; the next packet starts a new one.
        /// </summary>
        internal void Init()
        {
            NeedsInit = true;
        }

        /// <summary>
        /// Starts a frame whose samples begin frameOffset into it, with no trigger window.
        /// </summary>
        internal void Init(uint frameNum, int frameOffset)
        {
            Init(frameOffset, 0, 0, uint.MaxValue, frameNum);
        }

        internal void Init(int startSample, uint startFrame, int stopSample, uint stopFrame, uint frameNum)
        {
            mFrameData = new byte[mPacketsPerFrame * mDataSize];
            mPackets = 0;
            mDropped = false;
            mFrameNumber = frameNum;
            mStartTime = startSample;
            mStartFrame = startFrame;
            mStopTime = stopSample;
            mStopFrame = stopFrame;
            NeedsInit = false;
        }

        /// <summary>
        /// Adds one packet; true when the frame is complete.
        /// </summary>
        internal bool AddFrameData(byte[] data, int slot, bool droppedFrame = false, int count = -1)
        {
            var offset = count < 0 ? RfHeaderLength : 0;
            var length = count < 0 ? mDataSize : count;
            var position = slot * mDataSize;

            if (mFrameData.Length < position + length)
                Array.Resize(ref mFrameData, position + length);
            Array.Copy(data, offset, mFrameData, position, length);

            mDropped |= droppedFrame;
            return ++mPackets >= mPacketsPerFrame;
        }

        internal TrignoFrame GetTrignoFrame(SourceType type)
        {
            NeedsInit = true;
            return new TrignoFrame(mId, mFrameNumber, mStartTime, mStartFrame, mStopTime, mStopFrame, mDropped, type, mFrameData);
        }
    }
}
