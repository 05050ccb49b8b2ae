/*
 * Abstract base record for one sensor's place in device memory: its SID, name, channel names,
 * selection state, and the segment and index positions where it is written.
 */
using System.Collections.Generic;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    internal abstract class MemoryEntry
    {
        public int SID = -1;
        public string Name;
        public List<string> ChannelNames;
        public bool IsSelected;
        /// <summary>
        /// Sensors fill segment 2 onward, four per 32-byte segment, and IndexNumber is the 0..3
        /// slot within it, so slot k occupies bytes 8k..8k+7.
        /// </summary>
        public int SegmentNumber;
        public int IndexNumber;

        public MemoryEntry(int sid, string name, List<string> channelNames, bool isSelected, int segmentNumber, int indexNumber)
        {
            SID = sid;
            Name = name;
            ChannelNames = channelNames;
            IsSelected = isSelected;
            SegmentNumber = segmentNumber;
            IndexNumber = indexNumber;
        }
    }
}
