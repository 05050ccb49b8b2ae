/*
 * Trigno RF form of a memory entry, adding sticker, slot, pair, mode, three digital-output flags
 * and a quarantine flag to the base record that is serialized into device memory.
 */
using System.Collections.Generic;

namespace SolmeLix.Utils.Trigno.MemoryManager
{
    internal class TrignoSensorMemoryEntry : MemoryEntry
    {
        public int StickerNumber;
        public int SlotNumber;
        public int PairNumber;
        public int Mode;
        public bool DIO_0;
        public bool DIO_1;
        public bool DIO_6;
        // Quarantine flag, which says if this sensor should/should not be acquired because it was not exited cleanly
        internal bool QuarantineFlag;

        /// <summary>
        /// The SegmentNumber and IndexNumber parameters hide the inherited fields inside this body
        /// and are handed to the base constructor. qFlag defaults to false, so entries built by
        /// NewSensor start unquarantined.
        /// </summary>
        public TrignoSensorMemoryEntry(int sid, string name, List<string> channelNames, bool isSelected, int SegmentNumber, int IndexNumber, int stickerNumber, int slotNumber, int pairNumber, int mode, bool dio_0, bool dio_1, bool dio_6, bool qFlag = false)
            : base(sid, name, channelNames, isSelected, SegmentNumber, IndexNumber)
        {
            StickerNumber = stickerNumber;
            SlotNumber = slotNumber;
            PairNumber = pairNumber;
            Mode = mode;
            DIO_0 = dio_0;
            DIO_1 = dio_1;
            DIO_6 = dio_6;
            QuarantineFlag = qFlag;
        }
    }
}
