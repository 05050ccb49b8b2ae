/*
 * Reads and writes 32-byte flash segments on a BaseComms device and converts between those bytes
 * and MemoryEntry objects, eight bytes per entry. The abstract base holds the device I/O, while
 * the Link and Trigno subclasses define the record layouts. Both layouts store a 24-bit SID, most
 * significant byte first, in bytes 0 to 2, and an SID of zero marks an empty record that decodes
 * to a null array slot.
 */
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.Trigno.MemoryManager;

namespace SolmeLix.Utils.MemorySerializer
{
    #region Base Flash Mem Serializer

    internal abstract class FlashMemorySerializer : IDeviceMemorySerializer
    {
        public abstract byte[] GetMemorySensorData(MemoryEntry memoryEntry);

        public byte[] ReadMemory(BaseComms device, int Segment)
        {
            // A segment is read into a fixed 32-byte buffer, room for four 8-byte records.
            var data = new byte[32];
            device.ReadFlash(Segment, data);
            return data;
        }

        public bool WriteMemory(BaseComms device, int Segment, byte[] Data)
        {
            var retVal = false;
            var cnt = 0;
            BaseComms.SEND_COMMAND_RESULT result;
            // Tries up to five writes, stopping at the first SUCCESS; the device is flushed after
            // the loop whatever the outcome.
            do
            {
                result = device.WriteFlash(Segment, Data);
                ApiTrace.Message("result of writeflash = " + result.ToString());
                cnt++;
            } while ((cnt < 5) && (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS));

            device.Flush();
            // The return is true only when the last attempt did not report SUCCESS.
            if (result != BaseComms.SEND_COMMAND_RESULT.SUCCESS) retVal = true;
            return retVal;
        }

        public abstract MemoryEntry[] ConvertToMemoryEntries(byte[] data, int SegmentNumber, ref bool qFlag);

        public abstract byte[] ConvertToBytes(MemoryEntry memoryEntry);
    }

    #endregion Base Flash Mem Serializer

    #region Link Memory Serializer

    internal class LinkFlashMemorySerializer : FlashMemorySerializer
    {
        public override byte[] GetMemorySensorData(MemoryEntry entry)
        {
            LinkSensorMemoryEntry lEnrty = (LinkSensorMemoryEntry)entry;
            // Two bytes: device type, then sensor data.
            byte[] arrMSD =
            {
                lEnrty.DeviceType,
                lEnrty.SensorData
            };
            return arrMSD;
        }

        public override MemoryEntry[] ConvertToMemoryEntries(byte[] data, int SegmentNumber, ref bool qFlag)
        {
            // The array is sized from data.Length, but the loop always decodes four records,
            // reading bytes 0 to 31.
            var entries = new MemoryEntry[data.Length / 8]; //4 sensors
            for (var i = 0; i < 4; i++)
            {
                var offset = 8 * i;

                // Example: bytes 12 34 56 give SID 0x123456; bytes 3 to 7 are copied out as the
                // sensor data.
                int sid = data[2 + offset] | (data[1 + offset] << 8) | (data[0 + offset] << 16);
                var newSensorData = new byte[5];
                System.Buffer.BlockCopy(data, 3 + offset, newSensorData, 0, 5);
                if (sid != 0)
                    entries[i] = new LinkSensorMemoryEntry(sid, "", null, true, SegmentNumber, i, newSensorData);
            }

            return entries;
        }

        public override byte[] ConvertToBytes(MemoryEntry thisEntry)
        {
            byte[] arrByte =
            {
                0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0
            };
            // A null entry writes an all-zero record, which reads back as an empty slot.
            if (thisEntry == null)
            {
                return arrByte;
            }

            byte[] arrSid = System.BitConverter.GetBytes(thisEntry.SID);
            byte[] arrMSD = GetMemorySensorData(thisEntry);

            // BitConverter gives little-endian bytes on little-endian machines, so indices 2, 1, 0
            // store the SID most significant byte first, matching the decoder.
            arrByte[0] = arrSid[2];
            arrByte[1] = arrSid[1];
            arrByte[2] = arrSid[0];
            // Only the two bytes from GetMemorySensorData land, at offsets 3 and 4; bytes 5 to 7
            // stay zero.
            System.Buffer.BlockCopy(arrMSD, 0, arrByte, 3, arrMSD.Length);

            return arrByte;
        }
    }

    #endregion Link Memory Serializer

    #region Trigno Sensor Memory Serializer

    internal class TrignoSensorFlashMemorySerializer : FlashMemorySerializer
    {
        public override byte[] GetMemorySensorData(MemoryEntry entry)
        {
            var tEntry = entry as TrignoSensorMemoryEntry;
            var retArr = new byte[8];
            var arrSid = System.BitConverter.GetBytes(tEntry.SID);
            var arrStickerNo = System.BitConverter.GetBytes(tEntry.StickerNumber);
            var arrSlotNo = System.BitConverter.GetBytes(tEntry.SlotNumber);
            var arrMode = System.BitConverter.GetBytes(tEntry.Mode);
            // Byte 4 packs the slot's low five bits above the top three bits of an 11-bit mode.
            // Example: slot 5 and mode 0x2A3 give byte 4 = 0x2A and byte 5 = 0xA3.
            var byteSlotMode = (byte)(((arrSlotNo[0] & 0x1F) << 3) | (arrMode[1] & 0x07));

            retArr[0] = arrSid[2];
            retArr[1] = arrSid[1];
            retArr[2] = arrSid[0];
            retArr[3] = arrStickerNo[0];
            retArr[4] = byteSlotMode;
            retArr[5] = arrMode[0];
            // Byte 7 carries DIO_0, DIO_1, DIO_6 and the quarantine flag in bits 3 down to 0; byte
            // 6 is left zero.
            retArr[7] = (byte)(System.BitConverter.GetBytes(tEntry.DIO_0 ? 1 : 0)[0] << 3);
            retArr[7] += (byte)(System.BitConverter.GetBytes(tEntry.DIO_1 ? 1 : 0)[0] << 2);
            retArr[7] += (byte)(System.BitConverter.GetBytes(tEntry.DIO_6 ? 1 : 0)[0] << 1);
            retArr[7] += (byte)System.BitConverter.GetBytes(tEntry.QuarantineFlag ? 1 : 0)[0];
            return retArr;
        }

        public override MemoryEntry[] ConvertToMemoryEntries(byte[] data, int SegmentNumber, ref bool qFlag)
        {
            var dummy = -1;
            // Unlike the Link decoder, the record count here follows data.Length.
            int numEntries = data.Length / 8;
            MemoryEntry[] entries = new MemoryEntry[numEntries];
            for (var i = 0; i < numEntries; i++)
            {
                var offset = 8 * i;

                int sid = data[2 + offset] | (data[1 + offset] << 8) | (data[0 + offset] << 16);
                // Records with SID zero are skipped, leaving null in the array and leaving qFlag
                // untouched.
                if (sid != 0)
                {
                    int stickerNumber = data[3 + offset];
                    // Slot is the top five bits of byte 4; mode joins the low three bits of byte 4
                    // with byte 5.
                    int slotNumber = data[4 + offset] >> 3;
                    int mode = ((data[4 + offset] & 0x07) << 8) | data[5 + offset];
                    bool dio0 = (data[7 + offset] & 0x08) == 0x08;
                    bool dio1 = (data[7 + offset] & 0x04) == 0x04;
                    bool dio6 = (data[7 + offset] & 0x02) == 0x02;
                    // qFlag is set when any record is quarantined; reading never clears it.
                    bool quarantined = (data[7 + offset] & 0x01) == 0x01;
                    qFlag |= quarantined;
                    entries[i] = new TrignoSensorMemoryEntry(
                        sid,
                        "",
                        null,
                        true,
                        SegmentNumber,
                        i,
                        stickerNumber,
                        slotNumber,
                        dummy,
                        mode, dio0,
                        dio1,
                        dio6,
                        quarantined);
                }
            }

            return entries;
        }

        /// <summary>
        /// The 8-byte record built by GetMemorySensorData is the whole encoding here.
        /// </summary>
        public override byte[] ConvertToBytes(MemoryEntry thisEntry)
        {
            return GetMemorySensorData(thisEntry);
        }
    }

    #endregion Trigno Sensor Memory Serializer
}
