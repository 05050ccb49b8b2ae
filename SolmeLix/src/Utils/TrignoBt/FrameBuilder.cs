/*
 * Reassembles length-prefixed frames from a byte stream that can arrive in chunks of any size.
 * Each completed frame is pushed onto a shared BlockingCollection, together with a placeholder for
 * every skipped frame number. Parsing state lives in fields, so a frame split across calls resumes
 * where the previous chunk stopped. ProcessChunk packs the length and a 10-bit frame number into
 * the first two bytes, while ProcessChunkForR31 and ProcessChunkForR3 use a full length byte
 * followed by a two-byte frame number. All three share the same fields, so switching methods
 * mid-frame carries one layout's partial state into another.
 */
using System;
using System.Collections.Concurrent;
using SolmeLix.Frames;

namespace SolmeLix.Utils.TrignoBt
{
    class FrameBuilder
    {
        /// <summary>
        /// Counts bytes of the current frame. When it equals mLength, the next byte is read as a
        /// new header, and because both start at 0, the very first byte begins a frame.
        /// </summary>
        private int mBytesProcessed;
        private byte mFlags;
        /// <summary>
        /// Compared to detect gaps. Since both start at 0, a first frame numbered 3 queues
        /// placeholders for 1 and 2.
        /// </summary>
        private UInt32 mPrevFrameNumber;
        private UInt32 mFrameNumber;
        private int mLength;
        private byte mChecksum;
        private int mIdx;
        /// <summary>
        /// mData holds only the payload, without header and checksum, while mOriginalData holds
        /// every byte. Both are reallocated at each frame start, so queued frames keep arrays that
        /// later bytes never overwrite.
        /// </summary>
        private byte[] mData;
        private byte[] mOriginalData;
        private readonly BlockingCollection<FwFrame> mOutputQueue;
        private readonly Guid mId;
        /// <summary>
        /// Only ProcessChunkForR3 uses this field. The other two methods declare a local tmp that
        /// hides it.
        /// </summary>
        private UInt16 tmp;

        #region Constructors
        /// <summary>
        /// The queue is shared with whoever consumes frames, and id is stamped on every frame and
        /// placeholder.
        /// </summary>
        public FrameBuilder(Guid id, BlockingCollection<FwFrame> queue)
        {
            mId = id;
            mOutputQueue = queue;
        }
        #endregion Constructors

        #region Methods and Functions
        /// <summary>
        /// Header layout: the upper six bits of byte 0 give the length, so at most 63 bytes. The
        /// low two bits of byte 0 plus byte 1 form a 10-bit frame number, and byte 2 holds the
        /// flags. Payload follows, and the final byte is the checksum.
        /// </summary>
        public void ProcessChunk(byte[] chunk)
        {
            for(int i = 0; i < chunk.Length; i++)
            {
                if (mLength - mBytesProcessed == 0)
                {
                    // Example: a first byte of 0x41 gives 0x41 >> 2 = 16 bytes in the frame.
                    mLength = (int)(chunk[i] >> 2);
                    // Fewer than 4 bytes cannot hold the three header bytes plus a checksum. The
                    // byte is dropped, and the next byte is tried as a header.
                    if (mLength < 4)
                    {
                        mLength = 0;
                        mBytesProcessed = 0;
                        continue;
                    }
                    // Length minus 3 header bytes and 1 checksum. A 16-byte frame carries 12
                    // payload bytes at positions 3..14.
                    mData = new byte[mLength - 4];
                    mOriginalData = new byte[mLength];
                    mBytesProcessed = 0;
                    mIdx = 0;
                }

                // Each byte goes into the raw copy first, so a frame queued below is whole.
                mOriginalData[mBytesProcessed] = chunk[i];
                UInt16 tmp;
                switch (mBytesProcessed)
                {
                    case 1:
                        {
                            tmp = mOriginalData[0];
                            tmp = (UInt16)(tmp << 8);
                            tmp = (UInt16)(tmp + chunk[i]);
                            // Example: bytes 0x41, 0x10 give 0x4110 & 0x3FF = 0x110 = 272. The
                            // mask strips the six length bits.
                            tmp = (UInt16)(tmp & 0x3FF);
                            mPrevFrameNumber = mFrameNumber;
                            mFrameNumber = tmp;

                            // The subtraction is unsigned. When the number drops, such as 1023 to
                            // 0, the difference wraps to a huge value, but the loop then starts
                            // above mFrameNumber and queues nothing. Equal or consecutive numbers
                            // queue nothing either.
                            if (mFrameNumber - mPrevFrameNumber > 1)
                            {
                                // Example: previous 10, now 13 queues placeholders 11 and 12, each
                                // with length 0, null arrays and a final argument of true. They
                                // are queued before frame 13 itself completes.
                                for (UInt32 index = mPrevFrameNumber + 1; index < mFrameNumber; index++)
                                {
                                    BtFrame topushFrame = new BtFrame(0, index, mId, mFlags, null, null, 0, true);
                                    mOutputQueue.Add(topushFrame);
                                }
                            }
                            break;
                        }
                    case 2:
                        {
                            // Flags arrive only at position 2, so placeholders queued at position
                            // 1 carry the previous frame's flags.
                            mFlags = chunk[i];
                            break;
                        }
                    case 0:
                        {
                            break;
                        }
                    default:
                        {
                            // The last byte of the frame is its checksum.
                            if (mBytesProcessed == mLength - 1)
                            {
                                mChecksum = chunk[i];
                                // The checksum byte is passed to BtFrame together with both
                                // arrays. No comparison against the data is made in this class.
                                BtFrame tmpBtFrame = new BtFrame(mLength, mFrameNumber, mId, mFlags, mData, mOriginalData, mChecksum, false);
                                mOutputQueue.Add(tmpBtFrame);
                            }
                            else
                            {
                                // mIdx is kept separate from mBytesProcessed because the payload
                                // starts at position 3.
                                mData[mIdx++] = chunk[i];
                            }
                            break;
                        }
                }
                mBytesProcessed++;
            }
        }

        /// <summary>
        /// Header layout: byte 0 is the whole length, bytes 1 and 2 form a 16-bit frame number, and
        /// byte 3 holds the flags. Payload follows, then a checksum. The chunk length is traced on
        /// every call.
        /// </summary>
        public void ProcessChunkForR31(byte[] chunk)
        {
            ApiTrace.Message("Chunk length is:{0}", chunk.Length);
            for (int i = 0; i < chunk.Length; i++)
            {
                if (mLength - mBytesProcessed == 0)
                {
                    mLength = (int)(chunk[i]);
                    // The minimum of 5 bytes covers the length byte, two frame-number bytes, the
                    // flags byte and the checksum. A 20-byte frame therefore carries 15 payload
                    // bytes at positions 4..18.
                    if (mLength < 5)
                    {
                        mLength = 0;
                        mBytesProcessed = 0;
                        continue;
                    }
                    mData = new byte[mLength - 5];
                    mOriginalData = new byte[mLength];
                    mBytesProcessed = 0;
                    mIdx = 0;
                }

                // Each byte goes into the raw copy first, so a frame queued below is whole.
                mOriginalData[mBytesProcessed] = chunk[i];
                UInt16 tmp;
                switch (mBytesProcessed)
                {
                    case 2:
                        {
                            // Byte 1 is read back from the raw copy, so the number can be
                            // assembled even when byte 1 came in the previous chunk. Example:
                            // 0x01, 0x2C gives 300. No mask is applied, so the range is 0..65535.
                            tmp = mOriginalData[1];
                            tmp = (UInt16)(tmp << 8);
                            tmp = (UInt16)(tmp + chunk[i]);
                            mPrevFrameNumber = mFrameNumber;
                            mFrameNumber = tmp;

                            if (mFrameNumber - mPrevFrameNumber > 1)
                            {
                                for (UInt32 index = mPrevFrameNumber + 1; index < mFrameNumber; index++)
                                {
                                    mOutputQueue.Add(new BtFrame(0, index, mId, mFlags, null, null, 0, true));
                                }
                            }
                            break;
                        }
                    case 3:
                        {
                            mFlags = chunk[i];
                            break;
                        }
                    case 0:
                        {
                            break;
                        }
                    // No work is needed here because case 2 fetches this byte from mOriginalData.
                    case 1:
                        {
                            break;
                        }
                    default:
                        {
                            if (mBytesProcessed == mLength - 1)
                            {
                                mChecksum = chunk[i];
                                BtFrame tmpBtFrame = new BtFrame(mLength, mFrameNumber, mId, mFlags, mData, mOriginalData, mChecksum, false);
                                mOutputQueue.Add(tmpBtFrame);
                            }
                            else
                            {
                                mData[mIdx++] = chunk[i];
                            }
                            break;
                        }
                }
                mBytesProcessed++;
            }
        }
        
        /// <summary>
        /// Same layout as ProcessChunkForR31; the high byte of the frame number is kept in the tmp
        /// field until the low byte arrives, in this chunk or the next.
        /// </summary>
        public void ProcessChunkForR3(byte[] chunk)
        {
            for (int i = 0; i < chunk.Length; i++)
            {
                if (mLength - mBytesProcessed == 0)
                {
                    mLength = (int)(chunk[i]);
                    if (mLength < 5)
                    {
                        mLength = 0;
                        mBytesProcessed = 0;
                        continue;
                    }
                    mData = new byte[mLength - 5];
                    mOriginalData = new byte[mLength];
                    mBytesProcessed = 0;
                    mIdx = 0;
                }

                // Each byte goes into the raw copy first, so a frame queued below is whole.
                mOriginalData[mBytesProcessed] = chunk[i];
                switch (mBytesProcessed)
                {
                    case 1:
                        {
                            tmp = chunk[i];
                            break;
                        }
                    case 2:
                        {
                            // Example: 0x01 held from case 1, then 0x2C, gives 0x012C = 300, the
                            // same result ProcessChunkForR31 produces for these bytes.
                            tmp = (UInt16)(tmp << 8);
                            tmp = (UInt16)(tmp + chunk[i]);
                            mPrevFrameNumber = mFrameNumber;
                            mFrameNumber = tmp;

                            // As in the other methods, a drop in frame number wraps the unsigned
                            // difference but queues nothing, and a gap queues one placeholder per
                            // missing number.
                            if (mFrameNumber - mPrevFrameNumber > 1)
                            {
                                for (UInt32 index = mPrevFrameNumber + 1; index < mFrameNumber; index++)
                                {
                                    mOutputQueue.Add(new BtFrame(0, index, mId, mFlags, null, null, 0, true));
                                }
                            }
                            break;
                        }
                    case 3:
                        {
                            mFlags = chunk[i];
                            break;
                        }
                    case 0:
                        {
                            break;
                        }
                    default:
                        {
                            if (mBytesProcessed == mLength - 1)
                            {
                                mChecksum = chunk[i];
                                BtFrame tmpBtFrame = new BtFrame(mLength, mFrameNumber, mId, mFlags, mData, mOriginalData, mChecksum, false);
                                mOutputQueue.Add(tmpBtFrame);
                            }
                            else
                            {
                                mData[mIdx++] = chunk[i];
                            }
                            break;
                        }
                }
                mBytesProcessed++;
            }
        }
        #endregion Methods and Functions
    }
}
