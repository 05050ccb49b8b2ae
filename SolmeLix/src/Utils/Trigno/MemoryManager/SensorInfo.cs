/*
 * Base record for one remembered sensor: its SID, name, channel names, selection state, and the
 * memory slot given by segment and index number. All fields are public and set by the single
 * constructor.
 */
using System.Collections.Generic;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    public abstract class SensorInfo
    {
        public int SID;
        public string Name;
        public List<string> ChannelNames;
        public bool IsSelected;
        public int SegmentNumber = -1;
        public int IndexNumber = -1;

        public SensorInfo(int sid, string name, List<string> channelNames, bool isSelected, int segmentNumber, int indexNumber)
        {
            this.SID = sid;
            this.Name = name;
            this.ChannelNames = channelNames;
            this.IsSelected = isSelected;
            this.SegmentNumber = segmentNumber;
            this.IndexNumber = indexNumber;
        }
    }
}
