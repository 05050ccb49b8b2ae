/*
 * Holds one Trigno RF sensor's settings in the shape the SDK uses, with the same fields as
 * TrignoSensorMemoryEntry. TrignoSensorMemoryManager copies between the two types field by field,
 * in both directions.
 */
using System.Collections.Generic;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    internal class TrignoSensorInfo : SensorInfo
    {
        public int StickerNumber;
        public int SlotNumber;
        public int PairNumber;
        public int Mode;
        public bool Dio_0;
        public bool Dio_1;
        public bool Dio_6;
        public bool qFlag;      // Quarantine flag, set for unsafe exits

        /// <summary>
        /// Segment and index come last and default to -1, whereas TrignoSensorMemoryEntry takes
        /// them before the sticker number, so conversions must match arguments by position.
        /// </summary>
        public TrignoSensorInfo(int sid, string name, List<string> channelNames, bool isSelected, int stickerNumber, int slotNumber, int pairNumber, int mode, bool dio_0, bool dio_1, bool dio_6, bool quarantineFlag, int segmentNumber = -1, int indexNumber = -1)
            : base(sid, name, channelNames, isSelected, segmentNumber, indexNumber)
        {
            StickerNumber = stickerNumber;
            SlotNumber = slotNumber;
            PairNumber = pairNumber;
            Mode = mode;
            Dio_0 = dio_0;
            Dio_1 = dio_1;
            Dio_6 = dio_6;
            qFlag = quarantineFlag;
        }
    }
}
